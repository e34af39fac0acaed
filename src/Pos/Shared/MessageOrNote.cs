using Oblelor;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
namespace Pos.Shared
{
    /// <summary>
    /// A note or message attached to an order; Tag identifies it for update and delete requests.
    /// </summary>
    [DataContract]
    public class MessageOrNote
    {
        [DataMember(Order = 1)]
        public DateTime Date;

        [DataMember(Order = 2)]
        public string Text;

        [DataMember(Order = 3)]
        public string Employee;

        [DataMember(Order = 4)]
        public bool IsCustomer;

        [DataMember(Order = 5)]
        public bool IsVisibleToCustomer;

        [DataMember(Order = 6)]
        public bool SendEmail;

        [DataMember(Order = 7)]
        public string EmailError;

        [DataMember(Order = 8)]
        public Guid Tag;

        [DataMember(Order = 9)]
        public EmployeeDate Read;

		[DataMember(Order = 10)]
		public string EmailHtml { get; set; }

		[DataMember(Order = 11)]
		public bool IsAutomaticMessage;

        /// <summary>
        /// Date defaults to creation time in UTC; deserialization overwrites it.
        /// </summary>
        public MessageOrNote()
        {
            this.Date = DateTime.UtcNow;
        }
        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(this.Text))
                return string.Empty;
            // Customer notes are prefixed with "C" instead of an employee name.
            return (this.IsCustomer ? "C" : this.Employee) + ": " + this.Text;
        }

        /// <summary>
        /// Automatic messages and the two system texts for sent emails and transfers to an existing
        /// reservation are hidden from confirmation.
        /// </summary>
        public bool ShouldNoteBeDisplayForConfirmation()
        {
            if (this.Text == null)
                return false;

            if (this.Text.Contains("Courriel envoyé") || this.Text.Contains("Transfert à une réservation existante"))
                return false;

            return !this.IsAutomaticMessage;
        }
    }
}
