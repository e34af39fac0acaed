using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblelor;
using Oblelor.Com;
using Oblelor.Database;
using Oblelor.Models;
using Newtonsoft.Json;
using Pos;
using Pos.Shared;
using System.Data.SqlClient;
using WebSocketSharp.Server;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using WebSocketSharp;
using WebSite.Admin.Websockets;
using WebSite.Counter;

namespace WebSite
{
    /// <summary>
    /// Serveur websocket.
    /// </summary>
    public class CommunicationServer : IBroadcaster
    {
        /// <summary>
        /// Single websocket server for the process, reached through Current, that pushes serialized
        /// updates to connected clients.
        /// </summary>
        public DateTime DateStart;

        public IDatabase Db => GlobalDb.DefaultNotNull;

        public DateTime DateLastMessageSent { get; set; }
        public DateTime DateLastMessageReceived { get; set; }

        /// <summary>
        /// Le serveur websocket
        /// </summary>
        WebSocketServer _server;

        readonly DatabaseUpdate _databaseUpdate = new DatabaseUpdate();

        static Timer _timerCertificate;

        CommunicationServer()
        {

        }

        static CommunicationServer _current;
        /// <summary>
        /// Instance courrante
        /// </summary>
        public static CommunicationServer Current
        {
            get
            {
                // Lazy creation without locking.
                return _current ?? (_current = new CommunicationServer());
            }
        }

        /// <summary>
        /// Envoie une copie de l'objet en JSON aux abonnées d'inventaire.
        /// </summary>
        public void Broadcast(WebSocketServiceHost host, IWebSocketMessageType data, string tag = null)
        {
            if (host == null) return;
            try
            {
                // Each session of the given host receives the same object serialized to JSON; a
                // failure stops the remaining sends and is only logged.
                foreach (var item in host.Sessions.Sessions)
                {
                    item.Context.WebSocket.Send(JsonConvert.SerializeObject(data));
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Failed to broadcast during inventory mode", ex);
            }
        }

        public WebSocketServiceHost GetInventoryService(int idStore)
        {
            // Returns null when no inventory service was registered for that store, for example a
            // store not active when the server started.
            return _server?.WebSocketServices.Hosts.FirstOrDefault(h => h.Path == WebSocketInventoryMode.Path(idStore));
        }

        /// <summary>
        /// Retourne le service websocket associé au path demandé.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public WebSocketServiceHost Gethost(string path)
        {
            return _server?.WebSocketServices.Hosts.FirstOrDefault(h => h.Path == path);
        }

        /// <summary>
        /// Retourne de l'information de debug pour le service websocket.
        /// </summary>
        public string DebugInfo
        {
            get
            {
                return $"IsListening: {_server?.IsListening} IsSecure {_server?.IsSecure}, Port:{Settings.Current.NotificationPort}, Domain:{Settings.Current.DomainWebsocket}, IsSiteSecure: {Settings.Current.IsSiteSecure}, WebSocketUrl:{Settings.Current.WebSocketUrl}";
            }
        }

        /// <summary>
        /// Retoure l'expiration du certificat utilisé par le service websocket.
        /// </summary>
        public string SslExpiration => _server?.SslConfiguration?.ServerCertificate?.GetExpirationDateString();

        void Log(string msg)
        {
            LogFile.Log("websocket", msg, true, true, false);
        }

        /// <summary>
        /// Démarre le service.
        /// </summary>
        public void Start()
        {
            // Inutile de redémarrer.
            if (this._server != null && this._server.IsListening) return;

            Log("WebSocketUrl: " + Settings.Current.WebSocketUrl);

            if (_server != null)
            {
                Log("stop websocket because not listening");
                _server.Stop();
                // Gives the port time to be released before binding again.
                Thread.Sleep(1000);
            }

            try
            {
                // A zero port disables the service entirely.
                if (Settings.Current.NotificationPort == 0)
                {
                    Log("no notification port set");
                    return;
                }
                _server = new WebSocketServer(Settings.Current.WebSocketUrl);

                if (Settings.Current.IsSiteSecure)
                {
                    // Utilisation de WSS

                    X509Certificate2 cert = CertifiateHelper.GetCertificateFromStore(Settings.Current.DomainWebsocket);
                    // Without a certificate the server is still created and started, without SSL
                    // configured.
                    if (cert == null)
                    {
                        Log("no certificate found for: " + Settings.Current.DomainWebsocket);
                    }
                    else
                    {
                        _server.SslConfiguration.ServerCertificate = cert;
                        _server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                        Log("Websocket secure SslConfiguration certificate: " + cert.FriendlyName);
                    }
                }

                // Ajout du service websocket par défaut  .
                _server.AddWebSocketService<ConnectionData>("/");

                // Ajouter le service websokcet pour l'admin
                _server.AddWebSocketService<WebSocketServerAdmin>("/ws");

                // Ajoute un ws pour le inventory mode/
                foreach (var st in Db.Stores.ActiveStores)
                {
                    _server.AddWebSocketService<WebSocketInventoryMode>(WebSocketInventoryMode.Path(st.Id));
                }

                // Ajouter un compteur.
                _server.AddWebSocketService<WebsocketCounter>("/counter");

                // Ajouter le statut de la copie des images.
                _server.AddWebSocketService<WebsocketCopyImagesStatus>("/admin/ws/sync-images");

                _server.AddWebSocketService<Websockets.WebSocketLiveNotification>(Websockets.WebSocketLiveNotification.Path);
                _server.AddWebSocketService<Oblelor.Admin.Websockets.WebSocketImportDalsaRel>("/a");

                try
                {
                    _server.Start();
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // Le problème a tendance à arriver avec windows. Lors de la désactivation du serveur websocket, on tente de le démarer aussitôt.
                    System.Threading.Thread.Sleep(5000);
                    _server.Start();
                }

                Log(DebugInfo);

                DateStart = DateTime.UtcNow;

                // A single daily certificate check is scheduled for the process, and only when the
                // server is secure.
                if (_timerCertificate == null && _server.IsSecure)
                {
                    var timespaneOneDay = TimeSpan.FromDays(1);
                    _timerCertificate = new System.Threading.Timer(CheckForCertificateUpdate, null, timespaneOneDay, timespaneOneDay);
                }
            }
            catch (Exception ex)
            {
                Log("Failed to bind Notification server " + ex.Message + " " + DebugInfo);

                // Socket errors are only written to the websocket log, while other errors also go
                // to the exception log.
                if (!(ex is System.Net.Sockets.SocketException))
                {
                    ExceptionLog.Log("Failed to bind Notification server." + DebugInfo, ex);
                }
            }
        }

        /// <summary>
        /// Vérifie que le certificat a changé et déclenche la réinitialisation.
        /// </summary>
        /// <param name="obj"></param>
        public void CheckForCertificateUpdate(object obj)
        {
            Log("Check for certificate...");
            X509Certificate2 cert = CertifiateHelper.GetCertificateFromStore(Settings.Current.DomainWebsocket);

            if (cert == null)
            {
                Log("No certificate found for: " + Settings.Current.DomainWebsocket);
                return;
            }

            // The certificate is compared by its expiration date: a renewed certificate differs,
            // so the server is stopped and restarted with it.
            if (cert.GetExpirationDateString() != _server?.SslConfiguration?.ServerCertificate?.GetExpirationDateString())
            {
                Log("Nouveau certificat trouvé. Expiration: " + cert.GetExpirationDateString());
                if (_server != null)
                {
                    _server.Stop(global::WebSocketSharp.CloseStatusCode.Normal, "SSL renewal");
                    // Pause to let the port be released before Start binds it again.
                    System.Threading.Thread.Sleep(2000);
                }
                Start();
            }
        }

        /// <summary>
        /// Broadcast object to everyone
        /// </summary>
        public long Broadcast(IStandardObject obj)
        {
            var update = new global::Pos.Shared.Update
            {
                ObjectType = obj.ObjType,
                ObjectId = obj.Id
            };

            // The update is recorded first so it gets its sequential id before being sent; the id
            // is returned to the caller.
            _databaseUpdate.UpdateInsert(update);

            update.SetResult(obj);


            Broadcast(update);

            return update.SequentialId;
        }

        /// <summary>
        /// Broadcast object to everyone
        /// </summary>
        public long Broadcast(IProtoBufSerializable obj)
        {
            var update = new global::Pos.Shared.Update
            {
                ObjectType = obj.ObjType,
                ObjectId = obj.Id
            };

            _databaseUpdate.UpdateInsert(update);

            update.SetResult(obj);

            Broadcast(update);

            return update.SequentialId;
        }

        public void BroadcastDelete(IStandardObject element)
        {
            // A deletion sends no object data, only the type and the id.
            var update = new global::Pos.Shared.Update
            {
                ObjectType = element.ObjType,
                ObjectId = element.Id
            };

            _databaseUpdate.UpdateInsert(update);

            Broadcast(update);
        }

        /// <summary>
        /// Juste signaler aux utilisateurs qu'ils devraient faire un refresh de l'objet en question.
        /// </summary>
        /// <param name="messageFlag"></param>
        public void BroadcastFlag(ObjectType messageFlag)
        {
            // A flag update has no id and is not recorded; it only tells clients to refresh that
            // type.
            var update = new global::Pos.Shared.Update
            {
                ObjectType = messageFlag
            };

            Broadcast(update);
        }

        /// <summary>
        /// Diffuse le message à tous les clients connectés.
        /// </summary>
        /// <param name="update"></param>
        private void Broadcast(global::Pos.Shared.Update update)
        {
            // Serialized once and the same bytes are sent to every client.
            byte[] updateBinary = update.Serialized();

            // The lock keeps the client list from changing during sending; one client failing does
            // not stop the others.
            lock (ConnectionData.ClientConnected)
            {
                // Utilise le parallélisme pour l'envoi du message afin d'aller plus vite
                Parallel.ForEach(ConnectionData.ClientConnected, session =>
                {
                    try
                    {
                        session.SendToSession(updateBinary);
                    }
                    catch (Exception ex)
                    {
                        ExceptionLog.Log("Broadcast error", ex);
                    }
                });
            }
        }

        /// <summary>
        /// Arrête le service websocket.
        /// </summary>
        public void Stop()
        {
            Log("Stop websocket");

            _server?.Stop();

            // Start will then create a new server.
            _server = null;

        }

    }
}
