using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace WebSite
{
    public static class ReferrerAction
    {
        /// <summary>
        /// Records a referral visit; the insert runs asynchronously, so this method does not wait
        /// for the write.
        /// </summary>
        public static void Log(HttpRequest request, int idReferrer, ReferrerActionType actionType, int idProduct = 0)
        {
            SqlCommand cmd = new SqlCommand("insert into ReferrerActions (IdReferrer,IP,ClientHash,Action,Url,IdProduct) values (@pIdReferrer,@pIP,@pClientHash,@pAction,@pUrl,@pIdProduct)");
            cmd.Parameters.Add("@pIdReferrer", SqlDbType.Int).Value = idReferrer;
            cmd.Parameters.Add("@pIp", SqlDbType.VarChar).Value = request.UserHostAddress;
            // The client key is IP, user agent and, when present, browser name and major version
            // joined together.
            string hash = string.Format("{0}{1}", request.UserHostAddress, request.UserAgent);
            if(request.Browser != null)
            {
                hash += string.Format("{0}{1}", request.Browser.Browser, request.Browser.MajorVersion);
            }
            // Only the string's GetHashCode is stored; under .NET Framework it is not unique, so
            // different clients can share a value.
            cmd.Parameters.Add("@pClientHash", SqlDbType.Int).Value = hash.GetHashCode();
            cmd.Parameters.Add("@pAction", SqlDbType.Int).Value = (int)actionType;
            cmd.Parameters.Add("@pUrl", SqlDbType.VarChar).Value = request.Url.ToString();
            // A product id of 0 is passed through ToDbNull before being stored.
            cmd.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = Sql.ToDbNull(idProduct);
            Sql.ExecuteNonQueryAsync(cmd);
        }
    }
}
