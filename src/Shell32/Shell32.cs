using System;
using System.Reflection;
using System.Runtime.InteropServices;


namespace Shell32
{
    [ComImport]
    [Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    [DefaultMember("Title")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Folder
    {
        [DispId(0x60020005)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);
    }
    [ComImport]
    [DefaultMember("Name")]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem
    {
        object GetLink
        {
            [DispId(0x60020005)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
        bool IsLink
        {
            [DispId(0x60020007)]
            get;
        }
    }
    [ComImport]
    [Guid("D8F015C0-C278-11CE-A49E-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Shell
    {
        [DispId(0x60020002)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Folder NameSpace([In, MarshalAs(UnmanagedType.Struct)] object vDir);
    }
    [ComImport]
    [Guid("88A05C00-F000-11CE-8350-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ShellLinkObject
    {
        string Path
        {
            [DispId(0x60020000)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        string Arguments
        {
            [DispId(0x60020006)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}
