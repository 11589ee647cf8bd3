using System;

namespace Pelsatec
{
    /// <summary>
    /// Identifies this machine to the server with a text that stays the same from run to run.
    /// </summary>
    public class Fingerprint
    {
        public string MachineID()
        {
            return EasyEncryption.HashString(Environment.MachineName + "|" + Environment.OSVersion.Platform + "|" + Environment.ProcessorCount).Replace("-", "");
        }
    }
}
