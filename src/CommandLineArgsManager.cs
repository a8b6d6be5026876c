/*
 * Copies switch and value pairs from a command line onto the public instance properties of any
 * object through reflection. A "/Name" token selects the property whose name matches
 * case-insensitively, the next plain token is converted to that property's type, and a bool
 * property is set to true when no value follows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Utilities
{
    public class CommandLineArgsManager : ICommandLineArgsManager
    {
        public void Map(string[] args, object toObject)
        {
            if (args == null)
                return;
            if (toObject == null)
                return;

            PropertyInfo[] properties = toObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Holds the property picked by the last switch until a value, another switch, an empty
            // token or the end of the arguments uses it up; while it is null, plain tokens are
            // ignored.
            PropertyInfo prevPropertyInfo = null;
            foreach (string arg in args)
            {
                if (string.IsNullOrEmpty(arg))
                {
                    if (prevPropertyInfo != null && prevPropertyInfo.PropertyType == typeof(bool))
                    {
                        //Sets the bool to true
                        prevPropertyInfo.SetValue(toObject, true, null);
                        prevPropertyInfo = null;
                    }
                    continue;
                }

                if (arg.StartsWith("/"))
                {
                    if (prevPropertyInfo != null && prevPropertyInfo.PropertyType == typeof(bool))
                    {
                        //Sets the bool to true
                        prevPropertyInfo.SetValue(toObject, true, null);

                    }
                    // An unknown switch leaves this null, so its value is skipped; for example,
                    // ["/Verbose", "/Count", "5"] sets Verbose to true and Count to 5.
                    prevPropertyInfo = properties.FirstOrDefault(propertyInfo => propertyInfo.Name.ToLowerInvariant() == arg.Remove(0, 1).ToLowerInvariant());
                    continue;
                }

                if (prevPropertyInfo != null)
                {
                    // An enum value must match a member name in the same case, and a value that
                    // cannot be converted throws out of Map.
                    prevPropertyInfo.SetValue(toObject, prevPropertyInfo.PropertyType.IsEnum ? Enum.Parse(prevPropertyInfo.PropertyType, arg) : Convert.ChangeType(arg, prevPropertyInfo.PropertyType), null);
                    prevPropertyInfo = null;
                }

            }

            if (prevPropertyInfo != null && prevPropertyInfo.PropertyType == typeof(bool))
            {
                //Sets the bool to true
                prevPropertyInfo.SetValue(toObject, true, null);
            }
        }
    }
}
