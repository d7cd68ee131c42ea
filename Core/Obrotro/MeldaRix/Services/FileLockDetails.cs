/*
 * Plain holder for a file lock's id, owner and expiration; the expiration is nullable, so it can
 * be absent.
 */
using System;

namespace Obrotro.MeldaRix.Services
{
    public class FileLockDetails
    {
        public string FileLockOwnerID { get; set; }

        public string FileLockOwnerFullName { get; set; }

        public DateTime? ExpirationUtcDateTime { get; set; }

        public string FileLockId { get; set; }
    }
}
