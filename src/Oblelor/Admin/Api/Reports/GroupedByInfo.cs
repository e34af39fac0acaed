using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Oblelor.Admin.Api.Reports
{
    /// <summary>
    /// One grouping level. IdAttrib only means something for attribute grouping but still takes
    /// part in equality.
    /// </summary>
    public class GroupedByInfo
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public GroupedBy Type;
        public int IdAttrib;

        public GroupedByInfo(GroupedBy type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Two levels of the same Type with different IdAttrib are different, so two attribute
        /// levels can both be kept.
        /// </summary>
        protected bool Equals(GroupedByInfo other)
        {
            return Type == other.Type && IdAttrib == other.IdAttrib;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((GroupedByInfo) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine((int) Type, IdAttrib);
        }

        public static bool operator ==(GroupedByInfo left, GroupedByInfo right)
        {
            // Goes through object.Equals, so two nulls compare equal and null against an instance
            // does not throw.
            return Equals(left, right);
        }

        public static bool operator !=(GroupedByInfo left, GroupedByInfo right)
        {
            return !Equals(left, right);
        }
    }
}
