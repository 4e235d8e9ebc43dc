using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarteFen {
    public sealed class Store : IDisposable {
        public void Dispose() { }
    }
    public static class BackupCodec { }
}
