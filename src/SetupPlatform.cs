/*
 * Finds the OS's CPU type, names the matching OpenVPN MSI resource, and checks whether an
 * executable's PE header is built for a given CPU.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OpenVPNManager
{
    internal enum NativeCpu { X86, X64, Arm64 }

    internal static class SetupPlatform
    {
        internal static NativeCpu Architecture
        {
            get
            {
                switch (RuntimeInformation.OSArchitecture)
                {
                    case System.Runtime.InteropServices.Architecture.X64: return NativeCpu.X64;
                    case System.Runtime.InteropServices.Architecture.Arm64: return NativeCpu.Arm64;
                    // Every other architecture, Arm included, is treated as X86.
                    default: return NativeCpu.X86;
                }
            }
        }

        internal static string MsiResource(NativeCpu cpu)
        {
            return cpu == NativeCpu.Arm64 ? "openvpn_arm64_msi" : cpu == NativeCpu.X64 ? "openvpn_amd64_msi" : "openvpn_x86_msi";
        }

        internal static string SystemTool(string name)
        {
            return Path.Combine(Environment.SystemDirectory, name);
        }

        /// <summary>
        /// Reads the DOS header signature, follows the offset stored at 0x3C to the PE signature,
        /// and compares the Machine field after it with the value for cpu.
        /// </summary>
        internal static bool IsNativeBinary(string path, NativeCpu cpu)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadUInt16() != 0x5A4D) return false;
                    reader.BaseStream.Position = 0x3C;
                    reader.BaseStream.Position = reader.ReadInt32();
                    if (reader.ReadUInt32() != 0x00004550) return false;
                    ushort machine = reader.ReadUInt16();
                    return cpu == NativeCpu.X86 ? machine == 0x014C : cpu == NativeCpu.X64 ? machine == 0x8664 : machine == 0xAA64;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                // A file too short for the offsets gives EndOfStreamException, which is an
                // IOException. A negative offset gives ArgumentOutOfRangeException, which is an
                // ArgumentException. Both end here as false, as does a missing or locked file.
                return false;
            }
        }
    }
}
