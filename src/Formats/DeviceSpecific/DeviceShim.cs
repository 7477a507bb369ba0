/*
 * Picks a preferred resolution for a renderer through per-device shims. The static constructor
 * scans this assembly once for types marked with DeviceShimAttribute and registers them in the
 * order they are found. GetPreferredResolution asks each registered type in turn whether it
 * recognizes the renderer, and the first one that does makes the choice.
 */
using System;
using System.Collections.Generic;
using DMCStack.Common;
using DMCStack.MediaRenderer;

namespace DMCStack.Formats.DeviceSpecific
{
    public abstract class DeviceShim
    {
        protected static List<Type> availableShims;

        static DeviceShim()
        {
            availableShims = new List<Type>();
            Type[] shims = typeof(DeviceShim).Assembly.GetTypes();
            foreach (Type t in shims)
            {
                if (t.GetCustomAttributes(typeof(DeviceShimAttribute), true).Length > 0)
                {
                    Register(t);
                }
            }
        }

        public static Resolution GetPreferredResolution(Renderer device, List<Resolution> selected)
        {
            foreach (Type t in availableShims)
            {
                // A new instance is created for each type on every call, so a shim needs a public
                // parameterless constructor and keeps no state between calls.
                DeviceShim shim = (DeviceShim)Activator.CreateInstance(t);
                if (shim.VerifyDevice(device))
                {
                    // Once a shim claims the device, its answer is final, even null. The first
                    // entry of the list is only the fallback when no shim matches.
                    return shim.GetPreferredResolution(selected);
                }
            }
            if (selected.Count == 0) return null;
            return selected[0];
        }

        private static int Register(Type t)
        {
            availableShims.Add(t);
            return availableShims.Count;
        }

        protected abstract Resolution GetPreferredResolution(List<Resolution> selected);

        protected abstract bool VerifyDevice(Renderer renderer);
    }
}
