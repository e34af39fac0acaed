using System;

namespace Oblelor.Gateway.Bambora
{
    public static class BamboraErrorCodeExt
    {
        /// <summary>
        /// A code listed in BamboraErrorCode is a normal answer of the bank (a decline), not an error of the gateway.
        /// </summary>
        public static bool IsNormalResponse(this BamboraErrorCode code)
        {
            return Enum.IsDefined(typeof(BamboraErrorCode), code);
        }
    }
}
