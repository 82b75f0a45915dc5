/*
 * Defines an attribute that gives a member or enum field a JSON name, plus a static lookup that
 * reads that name. GetJsonName turns an enum value into its declared field, or takes a MemberInfo
 * as given, and returns the attribute's Name.
 */
using System;
using System.Reflection;

namespace JsonFx.Json
{
    /// <summary>
    /// Provides the JSON name of an attributed member.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class JsonNameAttribute : Attribute
    {

        #region Constructors

        public JsonNameAttribute()
        {
        }

        /// <summary>
        /// The name passed here can later be replaced through the Name setter.
        /// </summary>
        public JsonNameAttribute(string jsonName)
        {
            this.jsonName = jsonName;
        }

        #endregion Constructors

        #region Properties

        private string jsonName;

        public string Name
        {
            get { return this.jsonName; }
            set { this.jsonName = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Gets the JSON property name from an attributed enum.
        /// </summary>
        public static string GetJsonName(object value)
        {
            // A null input returns null rather than throwing.
            if (value == null)
            {
                return null;
            }

            Type type = value.GetType();
            MemberInfo info = null;

            if (type.IsEnum)
            {
                // Enum.GetName returns null for a value that matches no single named constant,
                // such as an undeclared number or a combination of flags, so such values yield
                // null.
                string name = Enum.GetName(type, value);
                if (String.IsNullOrEmpty(name))
                {
                    return null;
                }

                info = type.GetField(name);
            }
            else
            {
                // A value that is neither an enum nor a MemberInfo becomes null here and is
                // rejected with ArgumentException below.
                info = value as MemberInfo;
            }

            if (info == null)
            {
                throw new ArgumentException();
            }

            // A member that lacks the attribute yields null, not an exception.
            if (!Attribute.IsDefined(info, typeof(JsonNameAttribute)))
            {
                return null;
            }

            JsonNameAttribute attrib = (JsonNameAttribute)Attribute.GetCustomAttribute(info, typeof(JsonNameAttribute));
            return attrib.Name;
        }

        #endregion Methods
    }
}
