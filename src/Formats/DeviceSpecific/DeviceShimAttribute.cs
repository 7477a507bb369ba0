/*
 * Declares an empty marker attribute with no members or usage restrictions.
 */
namespace DMCStack.Formats.DeviceSpecific
{
    using System;

    class DeviceShimAttribute : Attribute
    {
    }
}
