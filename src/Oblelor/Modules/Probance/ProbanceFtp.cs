using Oblelor.IO;
using Oblelor.Security;
using Pos;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// SFTP upload to the Probance server (port 22 unless set) into the "upload/" folder.
    /// </summary>
    public class ProbanceFtp : IUploadStream
    {
        public ProbanceFtp(ProbanceSettings settings)
        {
            _settings = settings;
        }

        [ExcludeFromCodeCoverage]
        // ReSharper disable once UnusedMember.Global
        public void Upload(Stream streamReceived, string filename)
        {
            try
            {
                using (var client = new Renci.SshNet.SftpClient(_settings.SftpHost, Port, _settings.Username, _settings.Pass))
                {
                    // Connection timeout is in seconds from settings; a timeout becomes a
                    // OblelorException naming host and port.
                    client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(_settings.TimeoutConnect);
                    try
                    {
                        client.Connect();
                    }
                    catch (Renci.SshNet.Common.SshOperationTimeoutException e)
                    {
                        throw new OblelorException($"Error while connecting to {_settings.SftpHost}:{Port} {e}");
                    }
                    if (client.IsConnected)
                    {
                        // Buffer set to the stream length so the file goes in one buffer; the cast
                        // to uint limits this to streams under 4 GB.
                        client.BufferSize = (uint)streamReceived.Length;
                        var fullname = Dir + filename;
                        Log($"uploading {fullname}" );
                        // cf https://stackoverflow.com/questions/4147568/handling-sftp-connection-error-while-uploading-a-file-through-ssh-net/4573573#4573573
                        client.UploadFile(streamReceived, fullname, null);
                    }
                    else
                    {
                        throw new OblelorException($"Impossible to connect to {_settings.SftpHost}:{Port}");
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is logged and rethrown, so the calling task fails and its export
                // date is not advanced.
                Log("error " + e.Message);
                throw;
            }
        }

        private void Log(string msg)
        {
            LogFile.Log("Probance-ftp", msg);
        }

        private int Port => _settings.Port;
        private const string Dir = "upload/"; // Upload directory in SFTP
        private readonly ProbanceSettings _settings;
    }
}
