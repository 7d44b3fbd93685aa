/*
 * Lists video input devices. It creates a COM enumerator object from a CLSID string, asks it for a
 * moniker enumerator over one device category, and reads a name property from each moniker's
 * property bag. Each device records its enumeration position, its name, and a flag set when the
 * name contains any marker string. A failure on one device is logged and that device skipped. A
 * failure outside the loop is logged and returns what was collected so far.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App2;

namespace App.Calibration
{
    /// <summary>
    /// Enumerates DirectShow video input devices and flags virtual cameras.
    ///
    /// Many screen-recording / streaming utilities register a virtual camera;
    /// we disclose these as a capture-bypass risk.
    /// </summary>
    public static class VideoDeviceEnumerator
    {
        /// <summary>
        /// Markers are matched as case-insensitive substrings of the device name, so one marker can
        /// flag several devices.
        /// </summary>
        private static readonly string[] VirtualCameraMarkers = new string[]
        {
            StringTable.GetString170(), StringTable.GetString200(), StringTable.GetString201(), StringTable.GetString178(),
            StringTable.GetString176(), StringTable.GetString202(), StringTable.GetString203(), StringTable.GetString204(),
            StringTable.GetString205(), StringTable.GetString206(), StringTable.GetString207(), StringTable.GetString208()
        };

        public static List<CameraDevice> EnumerateDevices()
        {
            var result = new List<CameraDevice>();
            IDeviceClassEnum? deviceEnum = null;
            try
            {
                var systemDeviceEnumId = new Guid(StringTable.GetString195());
                var categoryId = new Guid(StringTable.GetString196());
                var enumType = Type.GetTypeFromCLSID(systemDeviceEnumId);
                // A class that is not registered yields an empty list rather than an exception.
                if (enumType == null) return result;
                deviceEnum = (IDeviceClassEnum?)Activator.CreateInstance(enumType);
                if (deviceEnum == null) return result;
                int hr = deviceEnum.CreateClassEnumerator(ref categoryId, out var monikerEnum, 0);
                // Any nonzero result, including a success code meaning the category is empty,
                // yields an empty list.
                if (hr != 0 || monikerEnum == null) return result;

                var monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
                int i = 0;
                var bagId = typeof(IPropertyBag).GUID;
                // Fetches one moniker at a time and stops on any result other than zero.
                while (monikerEnum.Next(1, monikers, IntPtr.Zero) == 0)
                {
                    object? bag = null;
                    try
                    {
                        monikers[0].BindToStorage(null, null, ref bagId, out bag);
                        var properties = bag as IPropertyBag;
                        if (properties != null)
                        {
                            properties.ReadProperty(StringTable.GetString197(), out var value, IntPtr.Zero);
                            // A device without a readable name gets a fallback made from a fixed
                            // prefix and its index.
                            string friendlyName = value?.ToString() ?? StringTable.GetString198() + i;
                            bool isVirtual = false;
                            foreach (var marker in VirtualCameraMarkers)
                            {
                                if (friendlyName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                                { isVirtual = true; break; }
                            }
                            result.Add(new CameraDevice { Index = i, Name = friendlyName, IsVirtual = isVirtual });
                        }
                    }
                    catch (Exception e) { Logger.LogException(StringTable.GetString199(), e); }
                    finally { if (bag != null) try { Marshal.ReleaseComObject(bag); } catch { } if (monikers[0] != null) try { Marshal.ReleaseComObject(monikers[0]); } catch { } }
                    // The index advances even for devices that failed, so Index reflects
                    // enumeration position rather than position in the returned list.
                    i++;
                }
                Marshal.ReleaseComObject(monikerEnum);
            }
            catch (Exception e) { Logger.LogException(StringTable.GetString199(), e); }
            finally { if (deviceEnum != null) Marshal.ReleaseComObject(deviceEnum); }
            return result;
        }

        /// <summary>
        /// COM calls go through vtable slots in declaration order, so the members of these
        /// interfaces must keep their order and signatures.
        /// </summary>
        [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDeviceClassEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid category, out System.Runtime.InteropServices.ComTypes.IEnumMoniker enumMoniker, [In] int flags);
        }

        [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            /// <summary>
            /// With PreserveSig, the result code is returned instead of thrown. EnumerateDevices
            /// ignores it and relies on the value being null.
            /// </summary>
            [PreserveSig]
            int ReadProperty([In, MarshalAs(UnmanagedType.LPWStr)] string propertyName, out object value, [In] IntPtr errorLog);

            [PreserveSig]
            int WriteProperty([In, MarshalAs(UnmanagedType.LPWStr)] string propertyName, [In] ref object value);
        }
    }
}
