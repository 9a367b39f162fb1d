/*
 * Wraps another Windows credential provider, forwarding most ICredentialProvider calls to it while
 * adding its own fields: a tile image, a tile label and a password-policy text field. On the first
 * field or credential request, PopulateFieldDescriptors reads every field descriptor from the
 * inner provider, then appends the extra descriptors into FieldsFound and records their IDs in the
 * static FieldIds slots. GetFieldDescriptorAt answers those IDs itself and passes every other
 * index to the inner provider. GetCredentialAt wraps each inner credential through the factory and
 * hands it a copy of the field table, the stored usage scenario and the inner provider's GUID.
 * Advise makes this object the inner provider's event sink, so CredentialsChanged is relayed to
 * the sink the caller supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ZenveLin.Models;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Models;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class GarsaviaCredentialProvider : IGarsaviaCredentialProvider
    {
        private IGarsaviaCredentialProviderCredentialFactory credentialFactory;
        private ILoggerService loggerService;
        private ICredentialProvider innerProvider;
        /// <summary>
        /// Holds the IUnknown reference taken in the constructor; it is used only so Dispose can
        /// release it.
        /// </summary>
        private IntPtr innerProviderPtr;
        private readonly Guid innerProviderGuid;
        private ICredentialProviderTestingHelper testingHelper;
        /// <summary>
        /// These three descriptors are built by CreateGarsaviaFieldDescriptors and copied out
        /// unchanged by GetFieldDescriptorAt.
        /// </summary>
        private _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR tileImageDescriptor;
        private _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR tileLabelDescriptor;
        private _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR policyTextFieldDescriptor;
        /// <summary>
        /// The caller's event sink and its context value, set by Advise and cleared by UnAdvise;
        /// CredentialsChanged forwards only while they are set.
        /// </summary>
        private ICredentialProviderEvents events;
        private UInt64 adviseContext;
        /// <summary>
        /// Field table keyed by dwFieldID, holding the inner provider's fields plus the added ones.
        /// Once filled it is never empty, because the policy field is always added, so
        /// PopulateFieldDescriptors fills it only once.
        /// </summary>
        private IDictionary<uint, FieldInfoData> FieldsFound { get; } = new Dictionary<uint, FieldInfoData>();

        private bool disposed;


        public GarsaviaCredentialProvider(IGarsaviaCredentialProviderCredentialFactory credentialFactory,
            ILoggerService loggerService,
            ICredentialProvider wrappedProvider,
            Guid wrappedProviderGuid,
            ICredentialProviderTestingHelper testingHelper)
        {
            innerProvider = wrappedProvider;
            // GetIUnknownForObject adds a COM reference, and Dispose balances it with
            // Marshal.Release.
            innerProviderPtr = Marshal.GetIUnknownForObject(innerProvider);
            innerProviderGuid = wrappedProviderGuid;
            this.credentialFactory = credentialFactory;
            this.loggerService = loggerService;
            this.testingHelper = testingHelper;
        }

        /// <summary>
        /// Set by SetUsageScenario and later copied onto every wrapped credential in
        /// GetCredentialAt.
        /// </summary>
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO UsageScenario { get; set; }
        private UInt32 UsageScenarioFlags { get; set; }

        #region IDisposable members

        public void Dispose()
        {
            // The flag is set in the finally block, so a second Dispose does nothing even if
            // Release threw. That stops the reference from being released twice.
            if (!this.disposed)
            {
                try
                {
                    Marshal.Release(innerProviderPtr);
                    innerProviderPtr = IntPtr.Zero;
                    innerProvider = null;
                    credentialFactory = null;
                    loggerService = null;
                    testingHelper = null;
                    // Clearing the table means PopulateFieldDescriptors would rebuild it on any
                    // later field request.
                    FieldsFound.Clear();
                }
                finally
                {
                    this.disposed = true;
                }
            }
        }
        #endregion

        #region ICredentialProvider

        #region Scenarios and Serialization

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Enter {GetType().Name}.{nameof(SetUsageScenario)}: {Enum.GetName(typeof(_CREDENTIAL_PROVIDER_USAGE_SCENARIO), cpus)} {dwFlags}");

            try
            {
                switch (cpus)
                {
                    // Garsavia does not support CPUS_INVALID or CPUS_CREDUI, and must always return E_NOTIMPL.
                    case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                    // These scenarios return before anything is stored or forwarded, so the inner
                    // provider never receives them and UsageScenario keeps its earlier value.
                    case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                        loggerService.Info(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Scenario is not supported. Garsavia Client will return E_NOTIMPL.");
                        return ComConstants.E_NOTIMPL;
                }

                // Stored before forwarding, so wrapped credentials get the scenario even if the
                // inner call fails.
                this.UsageScenario = cpus;
                this.UsageScenarioFlags = dwFlags;
                return innerProvider.SetUsageScenario(cpus, dwFlags);
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(SetUsageScenario));
            }
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Enter " + GetType().Name + "." + nameof(SetSerialization));

            try
            {
                // A serialization addressed to this wrapper's CLSID is redirected to the inner
                // provider's GUID, so the inner provider sees it as its own. Any other CLSID is
                // passed through unchanged.
                if (pcpcs.clsidCredentialProvider == ComConstants.GarsaviaCredentialProviderClsid)
                    pcpcs.clsidCredentialProvider = innerProviderGuid;

                loggerService.Info(LogEventCategory.Unknown, LogEventFunctionalArea.Unknown, $"{GetType().Name}.{nameof(SetSerialization)} Calling wrapped provider with serialized credentials");
                // The inner call receives a local copy, so any change it makes to the structure is
                // not written back to pcpcs.
                var serialization = pcpcs;
                return innerProvider.SetSerialization(ref serialization);
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(SetSerialization));
            }
        }

        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Enter " + GetType().Name + "." + nameof(Advise));

            try
            {
                events = pcpe;
                adviseContext = upAdviseContext;
                // The inner provider is given this object rather than pcpe as its event sink, so
                // its notifications arrive at CredentialsChanged and are filtered there.
                return innerProvider.Advise(this, adviseContext);

            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(Advise));
            }
        }

        public int UnAdvise()
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Enter " + GetType().Name + "." + nameof(UnAdvise));

            try
            {
                int result = innerProvider.UnAdvise();

                // Cleared only after the inner UnAdvise returns. From then on CredentialsChanged
                // returns S_OK without forwarding.
                events = null;
                adviseContext = 0;
                return result;
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(UnAdvise));
            }
        }

        #endregion

        #region Fields

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Enter " + GetType().Name + "." + nameof(GetFieldDescriptorCount));

            try
            {
                // Builds the field table on first use. The count returned includes the added
                // fields, so it can exceed the inner provider's own count.
                PopulateFieldDescriptors();

                loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Field Descriptor Count = {FieldsFound.Count}");

                pdwCount = (UInt32) FieldsFound.Count;
                return ComConstants.S_OK;
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(GetFieldDescriptorCount));
            }
        }

        public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Enter {GetType().Name}.{nameof(GetFieldDescriptorAt)} {dwIndex}");

            try
            {
                // Must run before the comparisons below, because the static FieldIds values they
                // test are assigned while the table is built.
                PopulateFieldDescriptors();

                // When the logo or label ID was taken from an existing inner field, this branch
                // answers that index instead of the inner provider. The inner descriptor for that
                // ID is then never returned.
                if (dwIndex == FieldIds.SFI_TILE_IMAGE)
                {
                    loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow,
                        $"Returning Garsavia tile image field descriptor {dwIndex}");
                    // Each call allocates a new CoTaskMem block holding a copy of the descriptor.
                    // The block's address is written into the caller's pointer slot, and ownership
                    // passes to the caller to free, the same way PopulateInnerFieldDescriptors
                    // frees the inner provider's blocks.
                    IntPtr desc = Marshal.AllocCoTaskMem(Marshal.SizeOf(tileImageDescriptor));
                    Marshal.StructureToPtr(tileImageDescriptor, desc, false);

                    Marshal.StructureToPtr(desc, ppcpfd, false);
                    return ComConstants.S_OK;
                }

                if (dwIndex == FieldIds.SFI_TILE_IDENTIFIER)
                {
                    loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow,
                        $"Returning Garsavia tile identifier field descriptor {dwIndex}");
                    IntPtr desc = Marshal.AllocCoTaskMem(Marshal.SizeOf(tileLabelDescriptor));
                    Marshal.StructureToPtr(tileLabelDescriptor, desc, false);

                    Marshal.StructureToPtr(desc, ppcpfd, false);
                    return ComConstants.S_OK;
                }

                if (dwIndex == FieldIds.SFI_PASSWORD_POLICIES)
                {
                    loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow,
                        $"Returning Garsavia policy text field descriptor {dwIndex}");
                    IntPtr desc = Marshal.AllocCoTaskMem(Marshal.SizeOf(policyTextFieldDescriptor));
                    Marshal.StructureToPtr(policyTextFieldDescriptor, desc, false);

                    Marshal.StructureToPtr(desc, ppcpfd, false);
                    return ComConstants.S_OK;
                }

                loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow,
                    $"Returning inner field descriptor {dwIndex}");
                // Any index that is not one of the three added IDs goes straight to the inner
                // provider, and its result code is returned unchanged.
                return innerProvider.GetFieldDescriptorAt(dwIndex, ppcpfd);
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Exit {GetType().Name}.{nameof(GetFieldDescriptorAt)} {dwIndex}");
            }
        }

        #endregion

        #region Credentials

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Enter " + GetType().Name + "." + nameof(GetCredentialCount));

            try
            {
                // The count, default index and auto-logon flag all come from the inner provider,
                // so the added fields do not create any extra credentials.
                int retval = innerProvider.GetCredentialCount(out pdwCount, out pdwDefault, out pbAutoLogonWithDefault);

                loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow,
                    $"Credential Count = {pdwCount}, Default = {pdwDefault}, AutoLogon = {pbAutoLogonWithDefault}");

                return retval;
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(GetCredentialCount));
            }
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Enter {GetType().Name}.{nameof(GetCredentialAt)} {dwIndex}");

            try
            {
                // The inner HRESULT is returned on every path below, even when wrapping succeeds,
                // so the caller sees the inner provider's status.
                int hr = innerProvider.GetCredentialAt(dwIndex, out var innerCpc);

                try
                {
                    // For this library we are specifically going to require that the
                    // COM credential instance implements ICredentialProviderCredential2.
                    if (innerCpc is ICredentialProviderCredential2 innerCpc2)
                    {
                        // Create the result credential wrapper now that we have an ICredentialProviderCredential2 instance.
                        ppcpc = credentialFactory.Create(innerCpc2);

                        // To populate the IGarsaviaCredentialProviderCredential instance we need to first make sure we have collected
                        // all the field descriptors from the wrapped provider.
                        if (ppcpc is IGarsaviaCredentialProviderCredential garsaviaCpc)
                        {
                            // The table must exist before it is copied to the credential, because
                            // GetCredentialAt may run before any field-descriptor call.
                            PopulateFieldDescriptors();
                            garsaviaCpc.InnerProviderGuid = innerProviderGuid;
                            garsaviaCpc.Scenario = this.UsageScenario;
                            // The credential gets its own dictionary, so adding or removing keys
                            // there does not change this provider's table.
                            garsaviaCpc.FieldsFound = FieldsFound.ToDictionary(kp => kp.Key, kp => kp.Value);
                            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"{GetType().Name}.{nameof(GetCredentialAt)} {dwIndex} - Created new IGarsaviaCredentialProviderCredential instance.");

                            if (dwIndex == 0)
                            {
                                // Runs only for the first credential. If this throws, the catch
                                // below logs the error and returns the unwrapped inner credential
                                // instead.
                                testingHelper.ExecuteTestThrowIfScenarioConfigured(8);
                            }
                        }

                        return hr;
                    }

                    loggerService.Warn(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow,
                        $"Cannot wrap credential at index {dwIndex} because it does not implement {nameof(ICredentialProviderCredential2)}");
                    // Credentials that do not implement ICredentialProviderCredential2 are
                    // returned as they are, without the added fields.
                    ppcpc = innerCpc;
                    return hr;
                }
                catch (Exception ex)
                {
                    loggerService.Fatal(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, ex, ex.Message);
                    // On any failure while wrapping, the caller still gets the inner credential
                    // and the inner HRESULT, so one failed wrap never loses a tile.
                    ppcpc = innerCpc;
                    return hr;
                }
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Exit {GetType().Name}.{nameof(GetCredentialAt)} {dwIndex}");
            }
        }

        #endregion

        #region SetUserArray

        public int SetUserArray(ICredentialProviderUserArray users)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Enter " + GetType().Name + "." + nameof(SetUserArray));

            try
            {
                // If the inner provider does not implement ICredentialProviderSetUserArray, the
                // cast gives null and E_NOTIMPL is returned.
                return (innerProvider as ICredentialProviderSetUserArray)?.SetUserArray(users) ?? ComConstants.E_NOTIMPL;
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(SetUserArray));
            }
        }

        #endregion

        #endregion

        #region ICredentialProviderEvents

        public int CredentialsChanged(ulong upAdviseContext)
        {
            loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Enter " + GetType().Name + "." + nameof(CredentialsChanged));

            try
            {
                // A notification is forwarded only while a sink is set and the context matches the
                // one stored by Advise. Anything else is answered with S_OK and dropped.
                if (events != null && upAdviseContext == adviseContext)
                {
                    return events.CredentialsChanged(adviseContext);
                }
                return ComConstants.S_OK;
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, "Exit " + GetType().Name + "." + nameof(CredentialsChanged));
            }
        }

        #endregion

        #region Private methods

        // Certain functions exposed by this class require these values for response. This method ensures the values are populated
        // before returning any of these values to the calling process (LogonUI.exe)
        private void PopulateFieldDescriptors()
        {
            // The table is filled only once, and the inner fields are read first, because the
            // added fields take their IDs from the table's size after the inner fields are in.
            if (!FieldsFound.Any())
            {
                PopulateInnerFieldDescriptors();

                CreateGarsaviaFieldDescriptors();
            }
        }

        /// <summary>
        /// This method creates and populates the field descriptors for the "Garsavia client" tile on the tile screen as well as the policy hint text field.
        /// </summary>
        private void CreateGarsaviaFieldDescriptors()
        {
            // First create the SFI_TILE_IMAGE field descriptor.
            tileImageDescriptor =
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR {guidFieldType = FieldIds.CPFG_CREDENTIAL_PROVIDER_LOGO, cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, pszLabel = "Garsavia"};

            // If the inner provider already has a logo field, its ID is reused and nothing new is
            // added. Otherwise the next ID is FieldsFound.Count: with inner fields 0 to 4 and no
            // logo, the image gets ID 5 and the table grows to 6 entries.
            var tile = FieldsFound.Values.FirstOrDefault(x => x.FieldTypeGuid == FieldIds.CPFG_CREDENTIAL_PROVIDER_LOGO);
            if (tile != null)
            {
                tileImageDescriptor.dwFieldID = tile.Id;
                // FieldIds slots are static, so the IDs chosen here apply to every instance in the
                // process that reads them.
                FieldIds.SFI_TILE_IMAGE = tile.Id;
            }
            else
            {
                // Using Count as the new ID presumes the inner IDs run from 0 without gaps. If the
                // ID is already in the table, FoundFieldDescriptor leaves the existing entry in
                // place.
                tileImageDescriptor.dwFieldID = (uint) FieldsFound.Count;
                FieldIds.SFI_TILE_IMAGE = tileImageDescriptor.dwFieldID;
                FoundFieldDescriptor(tileImageDescriptor);
            }

            // Now create the field descriptor for the Garsavia client tile label
            tileLabelDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                guidFieldType = FieldIds.CPFG_CREDENTIAL_PROVIDER_LABEL,
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                pszLabel = "Garsavia Password Policies"
            };

            // The label follows the same rule as the image. Continuing the example, if inner field
            // 1 has the label GUID, ID 1 is reused and the table stays at 6 entries.
            var tileLabel = FieldsFound.Values.FirstOrDefault(x => x.FieldTypeGuid == FieldIds.CPFG_CREDENTIAL_PROVIDER_LABEL);
            if (tileLabel != null)
            {
                tileLabelDescriptor.dwFieldID = tileLabel.Id;
                FieldIds.SFI_TILE_IDENTIFIER = tileLabel.Id;
            }
            else
            {
                tileLabelDescriptor.dwFieldID = (uint) FieldsFound.Count;
                FieldIds.SFI_TILE_IDENTIFIER = tileLabelDescriptor.dwFieldID;
                FoundFieldDescriptor(tileLabelDescriptor);
            }

            // Next, update the field descriptor for the SFI_PASSWORD_POLICIES field.
            FieldIds.SFI_PASSWORD_POLICIES = (uint) FieldsFound.Count;
            // The policy field is always added. In the example it gets ID 6, the table grows to 7,
            // and GetFieldDescriptorCount reports 7.
            policyTextFieldDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                guidFieldType = KnownFieldGuids.GarsaviaPasswordPolicies,
                dwFieldID = FieldIds.SFI_PASSWORD_POLICIES,
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                pszLabel = "Garsavia Password Policies"
            };

            FoundFieldDescriptor(policyTextFieldDescriptor);
        }

        private void PopulateInnerFieldDescriptors()
        {
            // If the count call does not return S_OK, no inner fields are recorded and only the
            // added fields make up the table.
            uint innerFieldsCount;

            // Call into wrapped provider to determine the total number of fields it contains,
            // and all their fields descriptor data.
            if (innerProvider.GetFieldDescriptorCount(out innerFieldsCount) == ComConstants.S_OK)
            {
                // Successfully got the number of fields from the wrapped provider.
                // Allocate the memory needed to retrieve the details of each field  via GetFieldDescriptorAt
                IntPtr ppcpfd = Marshal.AllocHGlobal(IntPtr.Size);

                // The HGlobal block of pointer size serves as the out-slot for every call in this
                // loop. It is reused each time and freed once after the loop.
                for (uint i = 0; i < innerFieldsCount; i++)
                {
                    // For each field
                    if (innerProvider.GetFieldDescriptorAt(i, ppcpfd) == ComConstants.S_OK)
                    {
                        // Successfully retrieved information about the field, now create a managed CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                        // instance so we can work with the data more effectively in the current process.
                        var ppcpfdPtr = (IntPtr) Marshal.PtrToStructure(ppcpfd, typeof(IntPtr));
                        // Indices whose call fails or returns a null pointer are skipped without
                        // logging, so the table can hold fewer entries than innerFieldsCount.
                        if (ppcpfdPtr != IntPtr.Zero)
                        {
                            var cpfd = (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR) Marshal.PtrToStructure(ppcpfdPtr, typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
                            FoundFieldDescriptor(cpfd);
                            // DestroyStructure frees the memory behind the unmanaged descriptor's
                            // pointer fields, such as the label string. FreeCoTaskMem then frees
                            // the block itself, which is the ownership the inner provider hands to
                            // its caller.
                            Marshal.DestroyStructure(ppcpfdPtr, typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
                            Marshal.FreeCoTaskMem(ppcpfdPtr);
                        }
                    }
                }

                Marshal.FreeHGlobal(ppcpfd);
            }
        }

        private void FoundFieldDescriptor(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR fieldInfo)
        {
            // The first descriptor seen for an ID is kept, and later ones with the same ID are
            // ignored. Every new entry starts with state CPFS_HIDDEN.
            if (!FieldsFound.ContainsKey(fieldInfo.dwFieldID))
            {
                loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"[FIELD IDENTIFIED] Field ID: {fieldInfo.dwFieldID} - Field Type: {fieldInfo.cpft} - Field GUID: {fieldInfo.guidFieldType} - Field Label: {fieldInfo.pszLabel}");

                FieldsFound.Add(fieldInfo.dwFieldID, new FieldInfoData
                {
                    Id = fieldInfo.dwFieldID,
                    FieldType = fieldInfo.cpft,
                    FieldTypeGuid = fieldInfo.guidFieldType,
                    State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN
                });
            }
        }


        #endregion
    }
}
