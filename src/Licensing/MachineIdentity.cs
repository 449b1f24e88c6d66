using System;
using System.Security.Cryptography;
using System.Text;

namespace CadDash.Licensing
{
    public static class MachineIdentity
    {
        /// <summary>
        /// Lower-case hex SHA-256 of the machine name: the same on every call on one machine.
        /// </summary>
        public static string GetStableId()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
