// LogonUI's part, and no more: it makes the provider list for the filter, or drives one tile of
// the credential provider through a usage scenario as LogonUI would, printing what it gets back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin;
using ZenveLin.Interop;

namespace LogonUi
{
    public static class Program
    {
        /// <summary>
        /// Keys are matched case-sensitively by the default comparer, so "Logon" falls through to
        /// the usage message; each key picks the scenario passed to SetUsageScenario.
        /// </summary>
        private static readonly Dictionary<string, _CREDENTIAL_PROVIDER_USAGE_SCENARIO> Scenarios = new Dictionary<string, _CREDENTIAL_PROVIDER_USAGE_SCENARIO>
        {
            ["logon"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON,
            ["unlock"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION,
            ["change-password"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD,
            ["credui"] = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
        };

        public static int Main(string[] args)
        {
            // Runs before either mode is chosen, so it also runs when the arguments lead only to
            // the usage message.
            Windows.PasswordProvider.Register();

            if (args.Length > 0 && args[0] == "filter")
            {
                // Guid.Parse is deferred by Select and runs inside Filter when the list is built;
                // one malformed CLSID throws FormatException out of Main before anything is
                // printed.
                return Filter(args.Skip(1).Select(Guid.Parse));
            }

            if (args.Length > 0 && Scenarios.TryGetValue(args[0], out var scenario))
            {
                // Only arguments containing '=' become values, split at the first '=' alone:
                // "3=a=b" gives id "3" and value "a=b", while the bare word "submit" is left out.
                var values = args.Skip(1).Where(a => a.Contains("=")).Select(a => a.Split(new[] { '=' }, 2)).ToList();
                // The ids are parsed lazily, when Tile applies the values after printing the
                // fields, so a non-numeric id such as "x=1" throws only then; argument order is
                // kept.
                return Tile(scenario, values.Select(v => (uint.Parse(v[0]), v[1])), args.Skip(1).Contains("submit"));
            }

            Console.Error.WriteLine("usage: filter [clsid ...] | logon|unlock|change-password|credui [id=value ...] [submit]");
            // Exit code 2 marks unrecognized arguments, apart from the 0 and 1 the two modes
            // return.
            return 2;
        }

        private static int Filter(IEnumerable<Guid> otherProviders)
        {
            // Our provider comes first and the built-in password provider second, then any CLSIDs
            // given, so "filter A B" builds four entries.
            var providers = new[] { ComConstants.GarsaviaCredentialProviderClsid, ComConstants.SystemPasswordCredentialProviderClsid }.Concat(otherProviders).ToArray();
            // Two native arrays in the layout Filter expects: GUIDs packed at 16 bytes each and
            // one 4-byte BOOL per provider, so four providers take 64 and 16 bytes.
            var guids = Marshal.AllocHGlobal(16 * providers.Length);
            var allowed = Marshal.AllocHGlobal(4 * providers.Length);
            for (var i = 0; i < providers.Length; i++)
            {
                Marshal.Copy(providers[i].ToByteArray(), 0, IntPtr.Add(guids, 16 * i), 16);
                // Every entry starts allowed, so whatever reads as disallowed afterwards was
                // cleared by the filter.
                Marshal.WriteInt32(allowed, 4 * i, 1);
            }

            // Only the logon scenario is filtered, with flags 0; the HRESULT is printed but does
            // not change the exit code.
            var hr = new CredentialProviderFilter().Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0, guids, allowed, (uint)providers.Length);
            Console.WriteLine($"Filter(CPUS_LOGON): 0x{hr:X8}");
            for (var i = 0; i < providers.Length; i++)
            {
                // Reads each BOOL back at the same 4-byte offset it was written to; any nonzero
                // value counts as allowed.
                Console.WriteLine($"  {providers[i]} {(Marshal.ReadInt32(allowed, 4 * i) != 0 ? "allowed" : "disallowed")}");
            }

            return 0;
        }

        private static int Tile(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, IEnumerable<(uint Id, string Value)> values, bool submit)
        {
            var provider = new CredentialProvider();
            // Flags 0; any HRESULT other than S_OK ends the run with exit code 1 before anything
            // is advised.
            var hr = provider.SetUsageScenario(scenario, 0);
            Console.WriteLine($"SetUsageScenario({scenario}): 0x{hr:X8}");
            if (hr != 0)
            {
                return 1;
            }

            // Context 1 is what ProviderEvents prints if the provider raises CredentialsChanged.
            provider.Advise(new ProviderEvents(), 1);

            provider.GetFieldDescriptorCount(out var count);
            var descriptors = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
            // One pointer-sized slot is reused for every index: GetFieldDescriptorAt writes a
            // descriptor's address into it, and the struct is copied from that address. Indices
            // that fail are skipped.
            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            Console.WriteLine($"Field descriptors ({count}):");
            for (uint i = 0; i < count; i++)
            {
                if (provider.GetFieldDescriptorAt(i, slot) == 0)
                {
                    var descriptor = (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)Marshal.PtrToStructure(Marshal.ReadIntPtr(slot), typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
                    descriptors.Add(descriptor);
                    Console.WriteLine($"  {descriptor.dwFieldID} {descriptor.cpft} \"{descriptor.pszLabel}\" {descriptor.guidFieldType}");
                }
            }

            // Only the first tile, index 0, is driven.
            hr = provider.GetCredentialAt(0, out var credential);
            Console.WriteLine($"GetCredentialAt(0): 0x{hr:X8} {credential?.GetType().FullName}");
            // Without a credential the provider is unadvised before exiting with 1, undoing the
            // Advise above.
            if (credential == null)
            {
                provider.UnAdvise();
                return 1;
            }

            credential.Advise(new CredentialEvents());
            // Selects the tile as LogonUI would; the auto-logon flag it returns is ignored.
            credential.SetSelected(out _);

            Console.WriteLine("Shown fields:");
            foreach (var descriptor in descriptors)
            {
                // Fields whose state call fails or that are hidden are left out, so the list
                // matches what the tile shows.
                if (credential.GetFieldState(descriptor.dwFieldID, out var state, out _) == 0 && state != _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN)
                {
                    credential.GetStringValue(descriptor.dwFieldID, out var value);
                    Console.WriteLine($"  {descriptor.dwFieldID} {state}: {value}");
                }
            }

            foreach (var (id, value) in values)
            {
                // Values are set after selection in the order given, and each HRESULT is printed;
                // a failure does not stop the rest.
                Console.WriteLine($"SetStringValue({id}, \"{value}\"): 0x{credential.SetStringValue(id, value):X8}");
            }

            if (submit)
            {
                hr = credential.GetSerialization(out var response, out var serialization, out var text, out var icon);
                Console.WriteLine($"GetSerialization: 0x{hr:X8} {response} \"{text}\" {icon}");
                // The LSA logon is tried only on CPGSR_RETURN_CREDENTIAL_FINISHED, and its
                // NTSTATUS goes to ReportResult with substatus 0.
                if (response == _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED)
                {
                    var status = Windows.Lsa.LogonUser(serialization.ulAuthenticationPackage, serialization.rgbSerialization, serialization.cbSerialization);
                    Console.WriteLine($"LSA: 0x{status:X8}");
                    hr = credential.ReportResult(status, 0, out text, out icon);
                    Console.WriteLine($"ReportResult: 0x{hr:X8} \"{text}\" {icon}");
                }
            }

            // Unadvised in reverse order of advising: credential first, then provider.
            credential.UnAdvise();
            provider.UnAdvise();
            return 0;
        }

        /// <summary>
        /// Prints CredentialsChanged with the context given to Advise and answers S_OK.
        /// </summary>
        private class ProviderEvents : ICredentialProviderEvents
        {
            public int CredentialsChanged(ulong upAdviseContext)
            {
                Console.WriteLine($"  event CredentialsChanged({upAdviseContext})");
                return 0;
            }
        }

        /// <summary>
        /// Prints the field updates that a credential pushes to the tile.
        /// </summary>
        private class CredentialEvents : ICredentialProviderCredentialEvents
        {
            public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
            {
                Console.WriteLine($"  event SetFieldState({dwFieldID}, {cpfs})");
                return 0;
            }

            public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
            {
                Console.WriteLine($"  event SetFieldString({dwFieldID}):{Environment.NewLine}{psz}");
                return 0;
            }

            /// <summary>
            /// The remaining notifications are accepted with S_OK and not printed.
            /// </summary>
            public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => 0;
            public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => 0;
            public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => 0;
            public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => 0;
            public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => 0;
            public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => 0;
            public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => 0;
            public int OnCreatingWindow(IntPtr phwndOwner) => 0;
        }
    }
}
