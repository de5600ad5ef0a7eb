using System;
using System.Reflection;
using System.Runtime.InteropServices;


namespace Shell32
{
    [ComImport]
    [Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    [DefaultMember("Title")]
    public interface Folder
    {
        [DispId(0x60020005)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);
    }
    [ComImport]
    [DefaultMember("Name")]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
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
}
