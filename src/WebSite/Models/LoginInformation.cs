using Pos.Shared;
using System.Runtime.Serialization;

namespace WebSite.Models
{
    /// <summary>
    /// Login state for the storefront; without a session customer every field keeps its default.
    /// </summary>
    [DataContract]
    public class LoginInformation
    {
        [DataMember]
        public string Name;
        [DataMember]
        public string Email;
        [DataMember]
        public bool IsLogged;

        /// <summary>
        /// Left out of the output when false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool CanDisplayPersonalInfo;

        public LoginInformation()
        {
            var customer = SessionVariable.CurrentCustomer;
            if (customer != null)
            {
                Name = customer.Name;
                Email = customer.Email;
                IsLogged = true;

                CanDisplayPersonalInfo = SessionVariable.CanDisplayPersonalInfo;
            }
        }
    }
}
