using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BraraTra
{
    class Dep_Driver
    {
        // Native driver modules loaded so far, by name (without ".dll")
        public static Dictionary<string, IntPtr> custom_dll_modules = new Dictionary<string, IntPtr>();

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Loads name + ".dll" (FTDI's D2XX for the chip-ID wrapper) and keeps its handle. Where
        /// there is no Windows loader the handle kept is IntPtr.Zero, so the load is not retried.
        /// </summary>
        public static bool AddDLL(string name)
        {
            IntPtr module = IntPtr.Zero;

            try
            {
                module = LoadLibrary(name + ".dll");
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not load " + name + ".dll: " + e.Message);
            }

            custom_dll_modules[name] = module;

            return module != IntPtr.Zero;
        }
    }
}
