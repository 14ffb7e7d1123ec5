/*
 * Declares a COM interface for shortcut objects reached through dispatch ids; ComImport with
 * TypeIdentifier matches it to the real COM type by its Guid instead of through a referenced
 * interop assembly.
 */
namespace IWshRuntimeLibrary
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [CompilerGenerated]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [ComImport]
    [DefaultMember("FullName")]
    [TypeIdentifier]
    public interface IWshShortcut
    {
        /// <summary>
        /// Each accessor repeats its property's DispId, and string values are marshalled as BSTR.
        /// </summary>
        [DispId(0)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(0)] get; }
        [DispId(0x3e9)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(0x3e9)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(0x3e9)] set; }
        [DispId(0x3eb)]
        string IconLocation { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(0x3eb)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(0x3eb)] set; }
        [DispId(0x3ed)]
        string TargetPath { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(0x3ed)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(0x3ed)] set; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x7d1)]
        void Save();
    }
}
