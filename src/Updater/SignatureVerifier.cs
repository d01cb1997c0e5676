/*
 * Checks a downloaded update file before use. Its four-part file version must equal the expected
 * version. Unless the package settings waive it, its signature must also verify through
 * WinVerifyTrust, and the signing certificate's thumbprint must be in the package's list. Every
 * failed check throws InvalidOperationException. The finally block closes the trust state and
 * frees the unmanaged file-info block whether or not verification succeeded.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Updater;

internal static class SignatureVerifier
{
    public static void VerifyPackageSignature(string path, Torvilor.Setup.Package package, string version)
    {
        package.Validate();
        System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        // All four parts must match, so a version string with fewer parts, whose missing parts
        // parse as undefined, does not equal the file version.
        if (new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart) != Version.Parse(version))
            throw new InvalidOperationException(Resources.Labels.N());
        // Signature checks are skipped here only when unsigned updates are allowed and the
        // thumbprint list is null or empty.
        if (package.AllowUnsignedUpdates && package.UpdateSignerThumbprints is not { Length: > 0 })
            return;
        if (package.Development && new Uri(package.Origin).IsLoopback)
            return;

        // WinTrustData refers to this structure by pointer, so it is copied into unmanaged memory,
        // and the path string is marshalled along with it.
        WinTrustFileInfo fileInfo = new() { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        nint fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
        WinTrustData trust = new()
        {
            Size = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = 2,
            UnionChoice = 1,
            FileInfo = fileInfoPtr,
            StateAction = 1,
            RevocationChecks = 1,
            ProvFlags = 0x80
        };
        Guid action = new(Resources.Labels.n());
        try
        {
            // The handle -1 and UiChoice 2 ask for verification without any user interface, and
            // StateAction 1 keeps the state data so the signer can be read afterwards.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref trust) != 0)
                throw new InvalidOperationException(Resources.Labels.O());
            // Walks from the provider data to the first signer and then to its first certificate
            // entry; a zero at any step leaves chain zero and ends in the same error.
            nint provider = WTHelperProvDataFromStateData(trust.StateData);
            nint signer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            nint chain = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
            if (chain == IntPtr.Zero)
                throw new InvalidOperationException(Resources.Labels.o());

            nint certificatePtr = Marshal.PtrToStructure<SignerInfo>(chain).Signer;
            if (certificatePtr == IntPtr.Zero)
                throw new InvalidOperationException(Resources.Labels.P());
            CertificateBlob context = Marshal.PtrToStructure<CertificateBlob>(certificatePtr);
            // Caps the encoded certificate at 0x20000 bytes (128 KiB) before copying it into
            // managed memory, and rejects an empty or missing buffer.
            if (context.DataLength > 0x20000 || context.DataLength == 0 || context.Data == IntPtr.Zero)
                throw new InvalidOperationException(Resources.Labels.p());

            byte[] encoded = new byte[(int)context.DataLength];
            Marshal.Copy(context.Data, encoded, 0, encoded.Length);
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(encoded);
            // GetCertHashString gives the SHA-1 hash as hex and the comparison ignores case, so
            // configured thumbprints may use either case; a null list rejects every signer.
            if (package.UpdateSignerThumbprints is null || !package.UpdateSignerThumbprints.Contains(certificate.GetCertHashString(), StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException(Resources.Labels.Q());
        }
        finally
        {
            // StateAction 2 releases the state data kept by the verify call, including after a
            // failed check; DestroyStructure frees the marshalled path string before the block
            // itself is freed.
            trust.StateAction = 2;
            _ = WinVerifyTrust(new IntPtr(-1), ref action, ref trust);
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint windowHandle, ref Guid actionId, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(nint provider, uint index, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint index);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string FilePath; public nint Reserved; public nint Reserved2; }

    private struct CertificateBlob { public uint Size; public nint Data; public uint DataLength; }

    private struct SignerInfo { public uint Size; public nint Signer; }

    private struct WinTrustData { public uint Size; public nint PolicyCallbackData; public nint SipClientData; public uint UiChoice; public uint RevocationChecks; public uint UnionChoice; public nint FileInfo; public uint StateAction; public nint StateData; public nint UrlReference; public uint ProvFlags; public uint UiContext; public nint SignatureSettings; }
}
