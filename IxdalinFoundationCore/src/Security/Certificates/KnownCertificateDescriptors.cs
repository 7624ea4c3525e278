#nullable enable
#pragma warning disable IDE0034 // Simplify 'default' expression
#pragma warning disable IDE0001 // Simplify Names

namespace Ixdalin.Foundation.Core.Security.Certificates
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// The known <see cref="CertificateDescriptor"/> instances.
    /// </summary>
    public static class KnownCertificateDescriptors
    {
        /// <summary>
        /// Builds the shared subject layout, for example "VmsRoot" becomes "CN=VmsRoot,
        /// DC=Ixdalin, DC=DE, OU=Security Systems". The invariant culture keeps the text the same
        /// on every machine.
        /// </summary>
        internal static X500DistinguishedName ToIxdalinDistinguishedName(string commonName) => new X500DistinguishedName(
            string.Format(CultureInfo.InvariantCulture, "CN={0}, DC=Ixdalin, DC=DE, OU=Security Systems", commonName));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the VMS Root Certificate.
        /// </summary>
        public static readonly RootCertificateDescriptor VmsRoot = new RootCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewRootCertificateId(
                    ToIxdalinDistinguishedName("VmsRoot"),
                    null,
                    null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.Root)),
            validityDurationMaximum: Constants.CertificateValidityDurationMaximum,
            additionalInstallStores: new[] {
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My),
            },
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new(new CryptoKeyId("VmsRoot_Key", CryptoKeyProviderType.Cng), true));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for BVMS Client Certificate.
        /// </summary>
        public static readonly ServerCertificateDescriptor VmsClient = new ServerCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewRootCertificateId(
                    ToIxdalinDistinguishedName("VmsClient"),
                    null,
                    null),
                new StoreInfo(StoreLocation.LocalMachine, StoreName.My)),
            validityDurationMaximum: null,
            hasSubjectAlternativeNames: null,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new(new CryptoKeyId("VmsClient_Key", CryptoKeyProviderType.Cng), false));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the VMS Intermediate Certificate.
        /// </summary>
        public static readonly ServerCertificateDescriptor VmsInt = new ServerCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewServerCertificateId(
                    ToIxdalinDistinguishedName("VmsInt"),
                    VmsRoot.CertificateInfo.Id.SubjectName,
                    null,
                    null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My)),
            validityDurationMaximum: null,
            hasSubjectAlternativeNames: null,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new(new CryptoKeyId("VmsInt_Key", CryptoKeyProviderType.Cng), false));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the VMS Leaf Certificate.
        /// </summary>
        public static readonly ServerCertificateDescriptor VmsLeaf = new ServerCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewServerCertificateId(
                    ToIxdalinDistinguishedName("VmsLeaf"),
                    VmsRoot.CertificateInfo.Id.SubjectName,
                    null,
                    null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My)),
            validityDurationMaximum: null,
            hasSubjectAlternativeNames: true,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new(new CryptoKeyId("VmsLeaf_Key", CryptoKeyProviderType.Cng), false));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the BVMS Root Certificate.
        /// </summary>
        public static readonly RootCertificateDescriptor BvmsRoot = new(
            CertificateInfo.New(
                CertificateId.NewRootCertificateId(
                    ToIxdalinDistinguishedName("BvmsRoot"),
                    null,
                    null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.Root)),
            validityDurationMaximum: Constants.CertificateValidityDurationMaximum,
            additionalInstallStores: new[] {
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My),
            },
            additionalUninstallStores: new[] {
            new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.AuthRoot),
            },
            keyInfo: new CryptoKeyInfo(new CryptoKeyId("BvmsRoot_Key", CryptoKeyProviderType.Csp), true));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the BVMS Root Certificate in its legacy form (CN = BvmsRoot).
        /// </summary>
        public static readonly RootCertificateDescriptor BvmsRootLegacy = new(
            CertificateInfo.New(
                CertificateId.NewRootCertificateId(
                    new ("CN=BvmsRoot"),
                    null,
                    null),
                 new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.Root)),
            validityDurationMaximum: null,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: new StoreInfo[] { new(StoreLocation.LocalMachine, StoreName.AuthRoot), new(StoreLocation.LocalMachine, StoreName.My) }.AsReadOnly(),
            keyInfo: null);

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the BVMS Server Certificate.
        /// </summary>
        public static readonly ServerCertificateDescriptor IxdalinVms = new ServerCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewServerCertificateId(
                    ToIxdalinDistinguishedName("IxdalinVms"),
                    BvmsRoot.CertificateInfo.Id.SubjectName,
                    null, null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My)),
            validityDurationMaximum: Constants.CertificateValidityDurationMaximum,
            hasSubjectAlternativeNames: false,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new CryptoKeyInfo(new CryptoKeyId("IxdalinVms_Key", CryptoKeyProviderType.Csp), false));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the BVMS Server Certificate in its legacy form (CN = IxdalinVms).
        /// </summary>
        public static readonly ServerCertificateDescriptor IxdalinVmsLegacy = new ServerCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewServerCertificateId(
                    ToIxdalinDistinguishedName("IxdalinVms"),
                    BvmsRootLegacy.CertificateInfo.Id.SubjectName,
                    null, null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My)),
            validityDurationMaximum: null,
            hasSubjectAlternativeNames: false,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new CryptoKeyInfo(new CryptoKeyId("IxdalinVmsKeys", CryptoKeyProviderType.Csp), false));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the BVMS Authorization Certificate.
        /// </summary>
        public static readonly ServerCertificateDescriptor BvmsAuth = new ServerCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewServerCertificateId(
                    ToIxdalinDistinguishedName("BvmsAuth"),
                    VmsRoot.CertificateInfo.Id.SubjectName,
                    null, null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My)),
            validityDurationMaximum: null,
            hasSubjectAlternativeNames: true,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new CryptoKeyInfo(new CryptoKeyId("BvmsAuth_Key", CryptoKeyProviderType.Cng), false));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the BVMS Authorization Certificate in its legacy form (CN = BvmsAuth).
        /// </summary>
        public static readonly ServerCertificateDescriptor BvmsAuthLegacy = new ServerCertificateDescriptor(
            CertificateInfo.New(
                CertificateId.NewServerCertificateId(
                    ToIxdalinDistinguishedName("BvmsAuth"),
                    BvmsRoot.CertificateInfo.Id.SubjectName,
                    null, null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My)),
            validityDurationMaximum: null,
            hasSubjectAlternativeNames: true,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new CryptoKeyInfo(new CryptoKeyId("IxdalinVmsKeys", CryptoKeyProviderType.Csp), false));

        /// <summary>
        /// A <see cref="CertificateDescriptor"/> for the LPR server root certificate.
        /// </summary>
        public static readonly RootCertificateDescriptor BvmsLprServer = new RootCertificateDescriptor(
            certificateInfo: CertificateInfo.New(
                CertificateId.NewRootCertificateId(
                new X500DistinguishedName("CN=BvmsLpr_Server, O=Ixdalin Sicherheitssysteme GmbH, C=DE"), null, null),
                new StoreInfo(
                    StoreLocation.LocalMachine,
                    StoreName.My)),
            validityDurationMaximum: null,
            additionalInstallStores: Array.Empty<StoreInfo>(),
            additionalUninstallStores: Array.Empty<StoreInfo>(),
            keyInfo: new CryptoKeyInfo(new CryptoKeyId("BvmsLpr_Server_Key", CryptoKeyProviderType.Cng), false));

        /// <summary>
        /// Gets all root certificates.
        /// </summary>
        public static readonly IReadOnlyCollection<RootCertificateDescriptor> AllRootCertificates = new[]
        {
            VmsRoot,
            BvmsRoot,
            BvmsRootLegacy,
            BvmsLprServer,
        };

        /// <summary>
        /// Gets all server certificates.
        /// </summary>
        public static readonly IReadOnlyCollection<ServerCertificateDescriptor> AllServerCertificates = new[]
        {
            VmsClient,
            VmsInt,
            VmsLeaf,
            BvmsAuth,
            BvmsAuthLegacy,
            IxdalinVms,
            IxdalinVmsLegacy,
        };

        /// <summary>
        /// Collection of known certificate descriptors.
        /// </summary>
        public static readonly IReadOnlyCollection<CertificateDescriptor> All = Enumerable.Empty<CertificateDescriptor>()
.Concat(AllRootCertificates)
.Concat(AllServerCertificates)
.ToArray();

        /// <summary>
        /// Gets all root certificate infos.
        /// </summary>
        public static readonly IReadOnlyCollection<CertificateInfo> AllRootCertificateInfos = AllRootCertificates.Select(cert => cert.CertificateInfo).ToArray();

        /// <summary>
        /// Gets all server certificate infos.
        /// </summary>
        public static readonly IReadOnlyCollection<CertificateInfo> AllServerCertificateInfos = AllServerCertificates.Select(cert => cert.CertificateInfo).ToArray();

        /// <summary>
        /// Gets all certificate infos.
        /// </summary>
        public static readonly IReadOnlyCollection<CertificateInfo> AllCertificateInfos = All.Select(cert => cert.CertificateInfo).ToArray();

        /// <summary>
        /// The default certificate to use for akka TLS.
        /// </summary>
        public static readonly ServerCertificateDescriptor DefaultAkkaCertificate = VmsInt;

        /// <summary>
        /// The default certificate to use for certificate verification.
        /// </summary>
        public static readonly ServerCertificateDescriptor DefaultServerCertificate = VmsLeaf;

        /// <summary>
        /// The default certificate to use for JWT signing.
        /// </summary>
        public static readonly ServerCertificateDescriptor DefaultTokenSigningCertificate = VmsLeaf;
    }
}
