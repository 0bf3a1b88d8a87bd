using System;
using System.Runtime.InteropServices;

namespace SELSARIA{
    /// <summary>
    /// Wrapper for libusb_net0 DLL
    /// Libusb0.net can be used to redirect calls to this DLL
    /// See http://www.libusb.org/wiki/documentation for more info.
    /// OR
    /// See http://sourceforge.net/apps/mediawiki/libusb-win32/index.php and libusb.chm documentation for more info
    /// </summary>
    /// 
    class LibUsb_net
    {
        #region usb data structure


        internal class USB_DEVICE_COLLECTION
        {
            public USB_DEVICE_COLLECTION(int count)
            {
                this.Device = new USB_DEVICE_ITEM[count];
            }

            // Item stored in collection
            public USB_DEVICE_ITEM[] Device;
        }

        //same as C structures
        internal unsafe struct usb_devices
        {
            public serial_string serial; //32
            public fixed byte filename[LIBUSB_PATH_MAX]; // 
            public byte inUse;// 0 / 1 
            public byte devnum;
            public UInt32 devinterface;
        };

        //same as C structures

        internal unsafe struct serial_string
        {
            public fixed byte serialno[32];
            public int length;
        };

         
        //same as C structures
        unsafe struct usb_claim_device_info
        {
            public serial_string serial;
            public fixed byte filename[LIBUSB_PATH_MAX];
            public byte devnum;
            public UInt32 vid;
            public UInt32 pid;
        };


        //structure to hold usb information
        internal struct USB_DEVICE_ITEM
        {
            public byte[] SerialNumber; //Maximum of 32
            public string FileName;// Maximum of 260 file name
            public bool InUse;
            public int DeviceNumber;
            public int DeviceInterface;                        
        };

        //structure to hold usb information
        internal struct Usb_SafeHandle
        {
            public IntPtr _deviceHandle;

            internal bool IsValid()
            {
                if (_deviceHandle == (IntPtr)0)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Returns the device handle IntPtr
            /// </summary>
            internal IntPtr UsbHandle
            {
                get { return _deviceHandle; }
            }
        };
        #endregion

        #region USB Call results
        private enum UsbErrors
        {
            USB_NO_ERROR = 0,
            USB_UNABLE_TO_OPEN = -1,
            USB_UNABLE_TO_SET_CONFIG = -2,
            USB_UNABLE_TO_CLAIM_INFC = -3,
        }

        #endregion

        #region Kernel32 Dll externals

        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, String procedureName);
                
        // Free the library
        [DllImport("kernel32.dll")]
        internal  static extern bool FreeLibrary(IntPtr hModule);

        #endregion

        #region Libusb0_Net Dll externals
        //initialize libusb and dll
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern void usbInit();

        //Enumerate all devices that are currently connected
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr usbGetDevices(UInt32 vid, UInt32 pid, ref int DeviceCount);        

        //open specified BULK/INTERRUPT device
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr usbOpenDevice(ref usb_claim_device_info device_info);

        //close device
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int usbCloseDevice(IntPtr usb_dev_handle, int devinterface);

        //returns libusb_net's dll/lib file, version for reporting
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void usbVersion(char *buffer, int size);

        //destroy the usb_devices list of pointers
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern void usbDevices_distroy(IntPtr usb_devices_t);

        //reads a bulk transfer from device with specified EP
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int usbRead(IntPtr handle, void* buffer, int ep, int count);

        //sends a bulk transfer to device with specified EP
        [DllImport("libusb_net0.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int usbWrite(IntPtr handle, void* buffer, int ep, int count);


        #endregion

        //constants
        internal const string LIB_USB_DEVICES_GUID_STRING = "{EB781AAF-9C70-4523-A5DF-642A87ECA567}"; //generic guid for libusb drivers to avoid having to specify a custom one

      
        /// <summary>
        /// Sets dll file to load(libusb0.dll or libusb0_x64.dll)
        /// </summary>
        private static string _dll_name_to_load = "libusb_net0.dll";
        /// <summary>
        /// Only stores the name. The DllImport declarations are bound to libusb_net0.dll at compile
        /// time.
        /// </summary>
        internal static string DLLName { set { _dll_name_to_load = value; } }


        //MAX_PATH == 260, but doesn't help
        const int LIBUSB_PATH_MAX = 512;

        internal static void Init()
        {
            usbInit();
        }


        /// <summary>
        /// return's usb_devices structure with pointer to list of device strings
        /// then parse manually
        /// </summary>
        /// <param name="VendorId"></param>
        /// <param name="ProductId"></param>
        /// <returns></returns>
        internal static unsafe USB_DEVICE_COLLECTION  EnumerateDevices(UInt32 VendorId, UInt32 ProductId)
        {
            var num_devs = 0;

            var usb_devices = usbGetDevices(VendorId, ProductId, ref num_devs);
            //save memory pointer
            IntPtr start_pusb_device_list = usb_devices;

            // A null list gives null instead of an empty collection, so callers must check for
            // null.
            if (usb_devices != IntPtr.Zero)
            {
                usb_devices dev;
                // num_devs is filled in by usbGetDevices and sizes the collection exactly. Zero
                // gives an empty array.
                USB_DEVICE_COLLECTION collection = new USB_DEVICE_COLLECTION(num_devs);

                //loop through all entries, parsing them out and then move to next device
                for (int i = 0; i < num_devs; i++)
                {                    
                    dev = Parse(usb_devices);

                    //initialize structure in list
                    collection.Device[i] = new USB_DEVICE_ITEM();
                    collection.Device[i].DeviceInterface = (int)dev.devinterface;
                    collection.Device[i].DeviceNumber = dev.devnum;

                    //copy char * to string
                    collection.Device[i].FileName = Marshal.PtrToStringAnsi(new IntPtr(dev.filename));

                    // A ref to the array element, so the writes below change the stored struct and
                    // not a copy.
                    ref var item = ref collection.Device[i];

                    item.InUse = dev.inUse != 0;

                    item.SerialNumber = new byte[0];

                    //Serial number is one that needs to be marshalled as well
                    if (dev.serial.length > 0)
                    {
                        item.SerialNumber = new byte[dev.serial.length];
                    }
                    for (int iChar = 0; iChar < dev.serial.length; iChar++)
                    {
                        item.SerialNumber[iChar] = dev.serial.serialno[iChar];                       
                    }

                    //next entry in list
                    usb_devices = IntPtr.Add(usb_devices, Marshal.SizeOf(dev));
                      }


                // The native list is freed only after every entry has been copied into managed
                // objects. The FileName and SerialNumber values do not point into it.
                usbDevices_distroy(start_pusb_device_list);
                return (collection);
            }
            else
                return (null);
        }

        /// <summary>
        /// Open's USB device specified by device_item
        /// </summary>
        /// <param name="usb_device_item">the the device item to the usb device wish to open</param>
        /// <returns></returns>
        internal static unsafe Usb_SafeHandle Open(USB_DEVICE_ITEM usb_device_item, UInt32 VendorId, UInt32 ProductId)
        {            
            Usb_SafeHandle usb_safe_handle = new Usb_SafeHandle();
            usb_safe_handle._deviceHandle = IntPtr.Zero;

                        
            usb_claim_device_info claim_device_info = new usb_claim_device_info();
            // Convert.ToByte throws for device numbers outside 0 to 255.
            claim_device_info.devnum = Convert.ToByte(usb_device_item.DeviceNumber);
            claim_device_info.pid = ProductId;
            claim_device_info.vid = VendorId;

            // Copies the serial into the fixed 32-byte field. A serial longer than 32 bytes would
            // overrun it.
            if(usb_device_item.SerialNumber != null)
            {
                Marshal.Copy(usb_device_item.SerialNumber, 0, (IntPtr)claim_device_info.serial.serialno, usb_device_item.SerialNumber.Length);            
                claim_device_info.serial.length = usb_device_item.SerialNumber.Length;
            }else
            {
                claim_device_info.serial.length = 0;
            }

            // Copies FileName.Length bytes with no terminator added. The struct starts zeroed, so
            // the path stays null-terminated while it is shorter than LIBUSB_PATH_MAX. A null
            // FileName throws here, before the try block.
            Marshal.Copy(System.Text.Encoding.ASCII.GetBytes(usb_device_item.FileName), 0, (IntPtr)claim_device_info.filename, usb_device_item.FileName.Length);


            // Failures are only logged. The caller then gets a handle whose IsValid() is false.
            try
            {
                //Open's the usb device and returns it handle/pointer to said device
                usb_safe_handle._deviceHandle = usbOpenDevice(ref claim_device_info);
                       
            }
            catch (Exception e)
            {
                logger.Log("LibUsb_net.Open(): ERROR \n\r" + e.ToString());

            }
            return usb_safe_handle;

        }

        /// <summary>
        /// Usb_SafeHandle is a struct passed by value, so clearing the handle here does not clear
        /// the caller's copy. Callers must drop their own copy after closing.
        /// </summary>
        internal static int Close(Usb_SafeHandle usb_handle, int InterfaceNumber)
        {
            var ReturnCode = usbCloseDevice(usb_handle._deviceHandle, InterfaceNumber);
            usb_handle._deviceHandle = IntPtr.Zero;
            return ReturnCode;
        }

#region Read/Write calls

        /// <summary>
        /// Read data into the specified buffer from the specified EndPoint using Bulk transfer
        /// </summary>
        /// <param name="usb_handle"></param>
        /// <param name="buffer"></param>
        /// <param name="Count"></param>
        /// <param name="EndPoint"></param>
        internal static unsafe int BulkRead(Usb_SafeHandle usb_handle, ref byte[] buffer, int Count, int EndPoint)
        {
            // Count is passed on unchecked. It must not exceed buffer.Length, or the native call
            // reads past the pinned array.
            if (buffer == null)
                return -1;
            // Pins the array so the GC cannot move it while the native call uses the pointer.
            fixed (byte* buffer_ = buffer)
            {
                return usbRead(usb_handle.UsbHandle, buffer_, EndPoint, Count);
            }
        }

        /// <summary>
        /// Write the specified data to the specified EndPoint using Bulk transfer
        /// </summary>
        /// <param name="usb_handle"></param>
        /// <param name="buffer"></param>
        /// <param name="Count"></param>
        /// <param name="EndPoint"></param>
        internal static unsafe int BulkWrite(Usb_SafeHandle usb_handle, ref byte[] buffer, int Count, int EndPoint)
        {
            // Count must not exceed buffer.Length. The pointer is only valid inside the fixed
            // block.
            if (buffer == null)
                return -1;
            fixed (byte *buffer_ = buffer)
            {                
               return usbWrite(usb_handle.UsbHandle, buffer_, EndPoint, Count);
            }
        }

#endregion

        

       
        /// <summary>
        /// Reads one native usb_devices entry field by field from a byte copy, so the managed
        /// struct layout and padding never decide where a field starts. The order must match the
        /// native struct: 32 serial bytes, a 4-byte length, LIBUSB_PATH_MAX filename bytes, inUse,
        /// devnum, 2 bytes of alignment padding, then a 4-byte interface. That is 32+4+512+1+1+2+4
        /// = 556 bytes read.
        /// </summary>
        private static unsafe usb_devices Parse(IntPtr usb_device_ptr)
        {

            usb_devices usb_device = new usb_devices();
            //adjust for struct padding in C#
            byte[] buffer = new byte[Marshal.SizeOf(usb_device)];
            // Copies Marshal.SizeOf(usb_device) bytes, the 556 bytes walked below, so the read
            // stays inside the copied buffer.
            Marshal.Copy(usb_device_ptr, buffer, 0, Marshal.SizeOf(usb_device));

            fixed (byte* buffer_ = &buffer[0])
            {
                byte* ptr = buffer_;

                for (var i = 0; i < 32; i++)
                {
                    usb_device.serial.serialno[i] = *ptr;
                    ptr += 1;
                }

                // The length is read unaligned from the copied buffer at offset 32.
                usb_device.serial.length = Marshal.ReadInt32((IntPtr)ptr);
                ptr += 4;

                for (var i = 0; i < LIBUSB_PATH_MAX; i++)
                {
                    usb_device.filename[i] = *ptr;
                    ptr += 1;
                }
                usb_device.inUse = *ptr++;
                usb_device.devnum = *ptr++;
                ptr += 2; // alignment padding before the 4-byte interface
                // Convert.ToUInt32 throws OverflowException if the native value has its top bit
                // set and so reads back as a negative int.
                usb_device.devinterface = Convert.ToUInt32(Marshal.ReadInt32((IntPtr)ptr));
                ptr += 4;

            }

            return usb_device;
        }

    }


}
