using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Policy;
using System.Web;
using Pos.Shared;
using WebSite;
using static WebSite.Sql;

namespace Newsletter {
  /// <summary>
  /// Cet objet est associé à une ligne d'un courriel d'info lettre, si on veut pouvoir savoir dans le futur lequel des clients a ouvert notre courriel ou s'est désabonné.
  /// </summary>
  [DataContract]
  public class CampaignRecipient {
    /// <summary>
    /// Not a data member, so it stays out of the serialized blob; Read fills it from the id column.
    /// </summary>
    public int Id { get; set; }
    public Guid IdUnique { get; set; }
    public string Email { get; set; }
    public string Name { get; set; }
    public int IdUser { get; set; }
    /// <summary>
    /// Chaque essaie d'envoie est inscrit dans le historique, et chacun de ces essaie a un résultat que nous gardons avec l'enregistrement du recipient.
    /// </summary>
    /// <remarks>Implanter après la première version, il ne sera pas remplis correctement</remarks>
    [DataMember(Order = 1)]
    public string Error { get; set; }
    /// <summary>
    /// Ce bool est mis à True lorsqu'on reçoit un bounce message qui confirme que l'envoie du courriel n'a pas fonctionné.
    /// </summary>
    [DataMember(Order = 2)]
    public bool UnsubscribeByError { get; set; }
    /// <summary>
    /// Ce bool est mis à true lorsque l'utilisateur a choisit de se désabonner.  Quand il prend cette décision, on met UnsubscribeByUser à true, mais aussi on retire se utilisateur de la liste des destinataires dans les prochaines campagnes.
    /// </summary>
    [DataMember(Order = 3)]
    public bool UnsubscribeByUser { get; set; }
    /// <summary>
    /// Date du dernier envoie.  
    /// </summary>
    [DataMember(Order = 4)]
    public DateTime DateSent { get; set; }
    /// <summary>
    /// Résultat du dernier envoie
    /// </summary>
    [DataMember(Order = 5)]
    public SendMailStatus Status { get; set; }

    /// <summary>
    /// A date de l'ouverture du courriel par l'utilisateur.
    /// </summary>
    [DataMember(Order = 6)]
    public DateTime DateOpen { get; set; }

    /// <summary>
    /// Chaque fois que l'utilisateur clique sur un lien contenu dans le courriel, nous inscrivons le lien et la date de la consultation.
    /// </summary>
    [DataMember(Order = 7)]
    public List<Click> Clicks { get; set; }
    /// <summary>
    /// The variable that can be used to compose the message
    /// </summary>
    [DataMember(Order = 8)]
    public Dictionary<string, string> Parameters { get; set; }
    /// <summary>
    /// A bounce overrides the send status, so a returned address reads as invalid even when the
    /// last send succeeded.
    /// </summary>
    public string StatusText {
      get {
        if (UnsubscribeByError) {
          return "Courriel retourné (invalide)";
        }
        switch (Status) {
          case SendMailStatus.ToBeSent:
            return "Pas encore envoyé";
          case SendMailStatus.Sucess:
            return "Avec succès";
          case SendMailStatus.RequestedActionNotTakenMailboxUnavailable:
            return "Compte innexistant";
          default:
            // Any other status shows its enum name, untranslated.
            return Status.ToString();
        }
      }
    }
    public void Save() {
      using (SqlConnection cn = GetConnection()) {
        Save(cn);
      }
    }
    /// <summary>
    /// Only the serialized data column is updated; Id, IdUnique, Email, Name and IdUser live in
    /// their own columns and are never written back here.
    /// </summary>
    public void Save(SqlConnection cn) {
      var cmd = new SqlCommand("update CampaignRecipients set data = @pdata where id = @pId", cn);
      var ms = new MemoryStream();
      // Only members carrying DataMember orders reach the blob, so adding a field means giving it
      // a new, unused order number.
      Serializer.Serialize(ms, this);
      cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = ms.ToArray();
      cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
      cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// A null data column yields an empty recipient, so rows created by AddDynamicRecipient read
    /// back without Clicks or Parameters.
    /// </summary>
    public static CampaignRecipient Read(IDataRecord dr) {
      var data = dr["data"];
      CampaignRecipient result;
      if (data==DBNull.Value) {
        result = new CampaignRecipient();
      } else {
        result = Serializer.Deserialize<CampaignRecipient>(new MemoryStream((byte[])data));
      }
      result.Id = (int)dr["id"];
      result.IdUser = DbNullToInt(dr["idUser"]);
      result.Name = DbNullToString(dr["Name"]);
      result.IdUnique = DbNullToGuid(dr["IdUnique"]);
      // Email is cast directly, so a null email column throws here, unlike the other columns.
      result.Email = (string)dr["email"];
      return result;
    }
    public override string ToString()
    {
      return Name + " " + Email;
    }
    /// <summary>
    /// A click also counts as an open: DateOpen is set on the first click if no open was recorded,
    /// and never overwritten later.
    /// </summary>
    public void SetAsClick(string url)
    {
      var click = new Click()
      {
        Date = DateTime.Now,
        Link = url
      };
      if (Clicks==null) {
        Clicks = new List<Click>();
      }
      Clicks.Add(click);
      if (DateOpen == DateTime.MinValue)
        DateOpen = DateTime.Now;
      // Saves on its own connection, once per click.
      Save();
    }
    public static CampaignRecipient Select(Guid idUnique) {
      using (SqlConnection cn = GetConnection()) {
        return Select(idUnique, cn);
      }
    }
    public static CampaignRecipient Select(int id) {
      using (SqlConnection cn = GetConnection()) {
        // Reads with nolock, so a row being written by another request may be seen uncommitted.
        using (SqlCommand cmd = new SqlCommand("select top 1 * from campaignRecipients (nolock) where id = @pId", cn)) {
          cmd.Parameters.Add("@pId", SqlDbType.Int).Value = id;
          using (SqlDataReader dr = cmd.ExecuteReader()) {
            if (dr.Read()) {
              return Read(dr);
            }
          }
          return null;
        }
      }
    }
    /// <summary>
    /// The caller owns the connection and its lifetime; it is not disposed here.
    /// </summary>
    public static CampaignRecipient Select(Guid idUnique, SqlConnection cn)
    {
      using (SqlCommand cmd = new SqlCommand("select top 1 * from campaignRecipients (nolock) where idUnique = @pIdUnique", cn))
      {
        cmd.Parameters.Add("@pIdUnique", SqlDbType.UniqueIdentifier).Value = idUnique;
        using (SqlDataReader dr = cmd.ExecuteReader())
        {
          if (dr.Read())
          {
            return Read(dr);
          }
        }
      }
      return null;
    }
  }
}
