/*
 * Interop declarations for reading and writing MAPI properties from C#. They cover property-type
 * codes, SaveChanges flags, struct layouts that match MAPI's C structures, the IMAPIProp COM
 * interface and MAPIFreeBuffer. Buffers that IMAPIProp methods return through out IntPtr
 * parameters are allocated by MAPI and are released by passing them to MAPIFreeBuffer.
 */
using System;
using System.Runtime.InteropServices;

namespace SpamSource
{
    public enum PROP_TYPE : uint
    {
        /// <summary>
        /// A property's type sits in the low 16 bits of its tag, so a tag's type is read as tag
        /// &amp; 0xFFFF and compared with these. PT_STRING8 is an 8-bit string and PT_UNICODE a
        /// UTF-16 one.
        /// </summary>
        PT_STRING8 = 0x001E,
        PT_UNICODE = 0x001F
    }

    /// <summary>
    /// Bit flags for IMAPIProp.SaveChanges that may be combined with |. That method's ulFlags
    /// parameter is an int, so they are cast when passed.
    /// </summary>
    public enum KEEP_OPEN
    {
        KEEP_OPEN_READONLY = 0x1,
        KEEP_OPEN_READWRITE = 0x2,
        FORCE_SAVE = 0x4
    }

    /// <summary>
    /// MAPI's SPropValue: the tag, the alignment pad and the 8-byte value union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SPropValue
    {
        public uint ulPropTag;
        public uint dwAlignPad;
        /// <summary>
        /// The 8-byte field spans MAPI's whole value union; a string or other pointer value has to
        /// be reinterpreted from these bytes as an IntPtr.
        /// </summary>
        public long Value;
    }

    /// <summary>
    /// MAPI's MAPINAMEID: the property set GUID, the kind (MNID_ID 0, MNID_STRING 1) and the
    /// name, which shares its place with the numeric ID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MAPINAMEID
    {
        public IntPtr lpguid;
        public uint ulKind;
        public IntPtr lpwstrName;
    }

    /// <summary>
    /// MAPI's IMAPIProp, in its vtable order.
    /// </summary>
    [ComImport, Guid("00020303-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMAPIProp
    {
        /// <summary>
        /// PreserveSig hands back each method's HRESULT as the int result instead of turning a
        /// failure into an exception, so callers must test it.
        /// </summary>
        [PreserveSig] int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError);
        [PreserveSig] int SaveChanges(int ulFlags);
        [PreserveSig] int GetProps(IntPtr lpPropTagArray, uint ulFlags, out uint lpcValues, out IntPtr lppPropArray);
        [PreserveSig] int GetPropList(uint ulFlags, out IntPtr lppPropTagArray);
        [PreserveSig] int OpenProperty(uint ulPropTag, ref Guid lpiid, uint ulInterfaceOptions, uint ulFlags, out IntPtr lppUnk);
        [PreserveSig] int SetProps(int cValues, IntPtr lpPropArray, out IntPtr lppProblems);
        [PreserveSig] int DeleteProps(IntPtr lpPropTagArray, out IntPtr lppProblems);
        [PreserveSig] int CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr lpExcludeProps, IntPtr ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
        [PreserveSig] int CopyProps(IntPtr lpIncludeProps, IntPtr ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
        [PreserveSig] int GetNamesFromIDs(ref IntPtr lppPropTags, ref Guid lpPropSetGuid, uint ulFlags, out uint lpcPropNames, out IntPtr lpppPropNames);
        [PreserveSig] int GetIDsFromNames(int cPropNames, ref IntPtr lppPropNames, int ulFlags, out IntPtr lppPropTags);
    }

    public static class MAPI
    {
        [DllImport("MAPI32.DLL")]
        public static extern int MAPIFreeBuffer(IntPtr lpBuffer);
    }
}
