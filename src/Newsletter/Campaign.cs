using Newsletter;
using ProtoBuf;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using WebSite;

namespace Newsletter {
  /// <summary>
  /// Définie le contenu et les destinataire d'un courriel d'information.
  /// </summary>
  [DataContract]
  public class Campaign {
    [DataMember(Order=1)]
    public int Id { get; set; }
    /// <summary>
    /// Le nom du courriel, pour que les utilisateurs puissent se reconnaître
    /// </summary>
    [DataMember(Order = 2)]
    public string Name { get; set; }
    /// <summary>
    /// Derived from Id, so a campaign not yet saved (Id 0) points to idContent=0.
    /// </summary>
    public string Url {
      get {
        return "/Newsletter/Content.aspx?idContent=" + Id;
      }
    }


    [DataMember(Order=4)]
    public DateTime DateSent { get; set; }
    [DataMember(Order=5)]
    public DateTime DateComplete { get; set; }
    [DataMember(Order=10)]
    public int NbRecipient { get; set; }
    [DataMember(Order=11)]
    public int NbSent { get; set; }
    [DataMember(Order=12)]
    public int NbSentSuccess { get; set; }
    [DataMember(Order=13)]
    public int NbSentError { get; set; }
    [DataMember(Order=14)]
    public int NbSentUnknown { get; set; }
    [DataMember(Order=15)]
    public int NbUnsubscribe { get; set; }

    /// <summary>
    /// Parce que dans le mode test, on relit l'email depuis le Web, on doit savoir dans Post que c'est justement ce que l'on veut.  Ce boolean passe à true une fois que le test a été fait avec succès.
    /// </summary>
    [DataMember(Order = 16)]
    public bool TestMode { get; set; }
    [DataMember(Order=17)]
    public bool TestCompleted { get; set; }
    /// <summary>
    /// Le message avec la variable @@UnsubscribeLink@@ pour que le lien soit remplaccé avec le vrai lien pour le désabonnement quand le message sera envoyé.
    /// </summary>
    [DataMember(Order=18)]
    public string Html { get; set; }
    [DataMember(Order=20)]
    public CommunicationType CommunicationType { get; set; }

    /// <summary>
    /// Url always starts with "/", so this always resolves against the site setting, e.g.
    /// "/Newsletter/Content.aspx?idContent=7" on the configured site root.
    /// </summary>
    public string FullUrl {
      get {
        if (Url.StartsWith("http")) {
          return Url;
        }
        var uri = new Uri(new Uri(Settings.Current.WebSite), Url);
        return uri.ToString();
      }
    }
    /// <summary>
    /// A new campaign first gets an empty row to obtain its Id, so the Id is inside the blob
    /// written by the update that follows.
    /// </summary>
    public void Save()
    {
      if (Id == 0) {
        Id = Sql.DbNullToInt(Sql.ExectScalar("insert into Campaigns (data) values (null); select @@identity;"));
      }
      using (SqlConnection cn = Sql.GetConnection()) {
        // Name, CommunicationType and Date are copied to columns so they can be queried without
        // deserializing data.
        SqlCommand cmd = new SqlCommand("update Campaigns set data = @pdata, Name = @pName, CommunicationType = @pCommunicationType, Date = @pDate where id = @pId", cn);
        MemoryStream ms = new MemoryStream();
        Serializer.Serialize(ms, this);
        cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = ms.ToArray();
        // Name is passed through ToDbNull with a limit of 100.
        cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Sql.ToDbNull(Name, 100);
        cmd.Parameters.Add("@pCommunicationType", SqlDbType.Int).Value = CommunicationType;
        // Sent as a date only, so the column drops the time of day.
        cmd.Parameters.Add("@pDate", SqlDbType.Date).Value = DateSent;
        cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
        cmd.ExecuteNonQuery();
      }
    }
    public static Campaign Select(int id) {
      using (SqlConnection cn = Sql.GetConnection()) {
        SqlCommand cmd=new SqlCommand("select data from campaigns (nolock) where id = @pId", cn);
        cmd.Parameters.Add("@pId", SqlDbType.Int).Value = id;
        using (SqlDataReader dr = cmd.ExecuteReader()) {
          if (dr.Read()) {
            return Read(dr);
          }
          return null;
        }
      }
    }
    static Campaign Read(IDataRecord dr)
    {
      // Throws if the data column is null; Save always fills it right after the insert.
      return Read((byte[])dr["data"]);
    }
    static Campaign Read(byte[] data) {
      return Serializer.Deserialize<Campaign>(new MemoryStream(data));
    }
    /// <summary>
    /// Sélectionne le dernier type de courriel ce communication et retourne un courriel pour ce type.  Le but de ce courriel c'est que les utilisateur changent ce qu'il souhaitent dans le message, il ne sera pas envoyé automatiquement.  Ça vaut pour les courriel de type déclarée (NewOnlineCustomer, lostpassword, newcustomer)
    /// </summary>
    /// <param name="communicationType"></param>
    public static Campaign Select(CommunicationType communicationType) {
      using (SqlConnection cn = Sql.GetConnection()) {
        // Ordered by id, so with several campaigns of one type, the most recently created row is
        // returned.
        SqlCommand cmd = new SqlCommand("select top 1 data from Campaigns (nolock) where CommunicationType = @pType order by id desc", cn);
        cmd.Parameters.Add("@pType", SqlDbType.Int).Value = (int)communicationType;
        using (SqlDataReader dr = cmd.ExecuteReader()) {
          if (dr.Read()) {
            return Read(dr);
          }
        }
      }
      // When none exists, a default campaign is created and saved, so calling this has the side
      // effect of inserting a row.
      var campaign = new Campaign() { CommunicationType = communicationType };
      switch (campaign.CommunicationType) {
        case WebSite.CommunicationType.LostPassword:
          campaign.Name = "Mot de passe perdu";
          break;
        case WebSite.CommunicationType.NewCustomerSubscribeNewsletter:
          campaign.Name = "Joins l'info lettre";
          break;
        case WebSite.CommunicationType.NewGiftList:
          campaign.Name = "List cadeaux";
          break;
        case WebSite.CommunicationType.NewInStoreCustomer:
          campaign.Name = "Nouveau client en magasin";
          break;
        case WebSite.CommunicationType.NewOnlineCustomer:
          campaign.Name = "Nouveau client en ligne";
          break;
        case WebSite.CommunicationType.PriceChange:
          campaign.Name = "Changement de prix d'un produit";
          break;
        case WebSite.CommunicationType.ProductAnnoucement:
          campaign.Name = "Annonce sur un produit";
          break;
        case WebSite.CommunicationType.Restock:
          campaign.Name = "Remise en inventaire";
          break;

      }
      campaign.Save();
      return campaign;

    }
    /// <summary>
    /// Utilisée pour les courriel de type déclencheur (mot de passe perdu, nouvel utilisateur, etc.  Pas utilisé pour les newletter)
    /// </summary>
    /// <param name="customer">
    /// Le client à qui on envoit le courriel.  Plusieurs detail sont donnée à ce client que le génerateur de courriel peut utilisé
    /// </param>
    public Guid AddDynamicRecipient(Customer customer, Dictionary<string,string> parameters = null)
    {
      // The unique id is what links a recipient back to open, click and unsubscribe requests; it
      // is returned so the caller can build those links.
      Guid idUnique = Guid.NewGuid();
      int newId = 0;
      using (var cn = Sql.GetConnection()){
        var insertCmd = new SqlCommand("insert into campaignRecipients (email, name, iduser, idCampaign, IdUnique) values (@pEmail, @pName, @pIdUser, @pIdCampaign, @pIdUnique); select @@identity", cn);
        insertCmd.Parameters.Add("@pEmail", SqlDbType.VarChar).Value = customer.Email;
        insertCmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Sql.ToDbNull(customer.Name);
        insertCmd.Parameters.Add("@pIdUser", SqlDbType.Int).Value = customer.Id;
        insertCmd.Parameters.Add("@pIdCampaign", SqlDbType.Int).Value = this.Id;
        insertCmd.Parameters.Add("@pIdUnique", SqlDbType.UniqueIdentifier).Value = idUnique;
        // Uses @@identity, which returns the last identity in the session, including one made by a
        // trigger.
        newId = Sql.DbNullToInt(insertCmd.ExecuteScalar());
      }
      // Parameters live in the blob, so they need a second round trip: read the new row back, then
      // save it.
      if (parameters!=null) {
        CampaignRecipient selected = CampaignRecipient.Select(newId);
        selected.Parameters = parameters;
        selected.Save();
      }
      return idUnique;
    }

  }
}
