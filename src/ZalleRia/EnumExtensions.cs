using System;
using System.Linq;
using System.Reflection;

namespace ZalleRia
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the DisplayAttribute Name of the enum member, or the member's own name when it
        /// has no DisplayAttribute. First throws when the value matches no named member.
        /// </summary>
        public static string GetDisplayName(this Enum enumValue)
        {
            return enumValue.GetType()
              .GetMember(enumValue.ToString())
              .First()
              .GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>()
              ?.Name ?? enumValue.ToString();
        }
    }
}
