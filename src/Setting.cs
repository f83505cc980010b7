/*
 * Holds one named setting as a pair of strings, marked Serializable so instances can be
 * serialized.
 */
using System;

namespace ZALNERO.Atlas.Adapter
{
    [Serializable]
    public class Setting
    {
        public string Name { get; set; }

        /// <summary>
        /// Setting value. e.g. true or 9 
        /// </summary>
        public string Value { get; set; }

        public Setting(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Leaves Name and Value null.
        /// </summary>
        public Setting()
        { }

    }
}
