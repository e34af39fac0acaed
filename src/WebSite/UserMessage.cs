using System;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace WebSite
{
    /// <summary>
    /// Message shown once to the user: messages are queued in the session and removed once written
    /// to the page.
    /// </summary>
    [DataContract()]
    public class UserMessage
    {
        const string SessionKey = "UserMessage";

        /// <summary>
        /// Texte à afficher
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Text { get; set; }

        /// <summary>
        /// Titre du message.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Title { get; set; }

        /// <summary>
        /// URL du liend du message.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Link { get; set; }

        /// <summary>
        /// Texte du lien.
        /// Si null, le lien est affiché.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string LinkText { get; set; }

        /// <summary>
        /// Catégorie du message.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public MsgCategory Category { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool LinkNewWindow { get; set; }

        /// <summary>
        /// Id du message dans le html vue.
        /// </summary>
        public string MsgId { get; set; }

        /// <summary>
        /// Returns null, not an empty list, when there is no session or no message has been added
        /// yet.
        /// </summary>
        public static List<UserMessage> GetMessages()
        {
            if (HttpContext.Current.Session == null)
                return null;

            return (List<UserMessage>)HttpContext.Current.Session[SessionKey];
        }

        public static bool HasMessage
        {
            get
            {
                var l = GetMessages();
                return l != null && l.Count > 0;
            }
        }

        /// <summary>
        /// Constructeur par défaut.
        /// </summary>
        public UserMessage() { Text = string.Empty; }

        /// <param name="viCategory"></param>
        /// <param name="vsMessage"></param>
        public UserMessage(
            MsgCategory viCategory,
            string vsMessage,
            string vsMessageTitle = null,
            string link = null,
            string linkText = null,
            bool newWindow = false)
        {
            Category = viCategory;
            Text = vsMessage;
            Title = vsMessageTitle;
            Link = link;
            LinkText = linkText;
            LinkNewWindow = newWindow;
        }

        /// <summary>
        /// Ajoute un message à afficher l'utilisateur.
        /// </summary>
        /// <param name="viCategory">Catégorie du message.</param>
        /// <param name="vsMessage">Texte à afficher.</param>
        public static UserMessage AddMessage(MsgCategory viCategory, string vsMessage, string vsMessageTitle = null, string link = null, string linkText = null)
        {
            // Il se peut que Session ne soit pas disponible quand la page reçoit une requête pour la dernière fois avant que IIS l'envoit dans DisposeOfRequestMethod.
            // Le message n'a plus d'importance, donc on l'ignore.
            if (HttpContext.Current?.Session == null)
                return null;

            var l = GetMessages();
            if (l == null)
            {
                l = new List<UserMessage>();
                // The list is stored in the session before being filled, so later additions go
                // into the same list instance.
                HttpContext.Current.Session[SessionKey] = l;
            }

            var userMessage = new UserMessage(viCategory, vsMessage, vsMessageTitle, link, linkText);
            l.Add(userMessage);
            return userMessage;
        }

        /// <summary>
        /// Returns the HTML of every queued message and empties the queue; returns null when
        /// nothing was queued.
        /// </summary>
        public static string Write()
        {
            List<UserMessage> l = GetMessages();
            if (l != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var msg in l)
                {
                    sb.Append(msg.ToHtml());
                }

                // Clearing after rendering makes each message appear only once.
                ClearMessage();

                return sb.ToString();
            }

            return null;

        }

        public string ToHtml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<div class=\"user-message {0}\"", Category.ToString().ToLower());

            if(MsgId != null)
            {
                sb.AppendFormat(" id=\"{0}\"", MsgId);
            }

            sb.Append(">");
            if (Title != null)
                sb.AppendFormat("<div class=\"msg-title\"><b>{0}</b></div>", Title);

            sb.Append("<div class=\"msg-content\">");
            // Text and title are inserted as given, without HTML encoding.
            sb.Append(Text);
            sb.Append("</div>");

            if (Link != null)
                sb.AppendFormat("<a href=\"{1}\" {2}>{0}</a>", LinkText ?? Link, Link, LinkNewWindow ? "target=_blank" : "");

            sb.Append("</div>");


            return sb.ToString();
        }

        public static void ClearMessage()
        {
            // Il se peut que soit null si on n'est pas dans un contexte de requête WEB.
            HttpContext.Current.Session?.Remove(SessionKey);
        }
    }
}
