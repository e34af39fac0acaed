/*
 * Plain data record describing a computer, its network and store placement, and whether it is
 * authorized.
 */
using System;

namespace Oblelor
{
    public class Computer
    {
        public int Id { get; set; }
        public string ComputerName { get; set; }
        public string FingerPrint { get; set; }
        public string LastIp { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateLastUpdate { get; set; }
        public int IdPos { get; set; }
        public int IdStore { get; set; }
        public bool IsAuthorized { get; set; }
        public string Pos { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Sets only name and last IP; IsAuthorized stays false and both dates stay
        /// DateTime.MinValue until assigned.
        /// </summary>
        public Computer(string computerName, string ip)
        {
            ComputerName = computerName;
            LastIp = ip;
        }
    }
}
