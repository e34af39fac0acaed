using Oblelor.Database.SqlServer;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Rpc
{
    public class RpcComputerLogin : RpcBaseJson<ComputerLogin, Nothing>
    {
        public RpcComputerLogin() : base(Permission.Null)
        {
            // all computers should have access to call this entry point.
            IsValidateStore = false;
        }
        /// <summary>
        /// Done in ApiFactory GetApiFromHandlerPath
        /// </summary>
        public override string HandlerPath => "/rpc/computer-login";

        public override Nothing Process(ComputerLogin input)
        {
            var dbComputer = new SqlServerComputer();
            var computer = new Computer(input.ComputerName, IpAddress)
            {
                IdPos = input.IdPos,
                IdStore = input.IdStore,
                FingerPrint = input.FingerPrint,
                Version = input.Version
            };
            // The computer is recorded before the authorization check, so refused computers still
            // appear with their fingerprint and IP.
            dbComputer.Upsert(computer);

            // The check applies only when installation authorization is enabled. Otherwise, every
            // computer is accepted.
            if (Settings.Current.AuthorizedInstallation)
            {
                if (!dbComputer.IsAuthorized(input.FingerPrint))
                {
                    // When no fingerprint was sent, input.ToString() identifies the computer in
                    // the error.
                    throw new OblelorErrorException("ComputerNotAllowed",
                         "Cet ordinateur n'est pas autorisé à se connecter. Contacter votre supérieur pour en obtenir la permission!",
                                     nameof(Computer), input.FingerPrint ?? input.ToString());
                }
            }

            return new Nothing();
        }
    }
}
