// Stand-in for the CredentialManagement NuGet library: CredentialSet enumerates the stored credentials whose
// target matches a filter (a trailing '*' matches any rest, case-insensitively).
using System;
using System.Collections.Generic;
using System.IO;

namespace CredentialManagement
{
    /// <summary>
    /// The stored credentials matching a target filter.
    /// </summary>
    public class CredentialSet : List<Credential>, IDisposable
    {
        public CredentialSet(string target)
        {
            Target = target;
        }

        private string Target { get; }

        public CredentialSet Load()
        {
            if (!Directory.Exists(Credential.StoreFolder))
            {
                return this;
            }
            string filter = Target ?? String.Empty;
            bool wildcard = filter.EndsWith("*");
            filter = filter.TrimEnd('*');
            foreach (string file in Directory.GetFiles(Credential.StoreFolder, "*.cred"))
            {
                string target = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file));
                if (wildcard ? target.StartsWith(filter, StringComparison.OrdinalIgnoreCase)
                             : String.Equals(target, filter, StringComparison.OrdinalIgnoreCase))
                {
                    var credential = new Credential { Target = target };
                    credential.Load();
                    Add(credential);
                }
            }
            return this;
        }

        public void Dispose()
        {
            ForEach(c => c.Dispose());
            Clear();
        }
    }
}
