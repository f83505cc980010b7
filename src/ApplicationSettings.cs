namespace ZALNERO.Atlas.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Application settings stored as XML in a shared App.Config file.
    /// </summary>
    public class ApplicationSettings
    {
        /// <summary>
        /// App.config file is located here, in the common application data folder.
        /// </summary>
        private static readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evrovex", "ATLAS", "App.Config");

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationSettings"/> class.
        /// </summary>
        public ApplicationSettings()
        {
            // A new instance starts with an empty list. Load also returns one of these when the
            // file is missing.
            this.Settings = new List<Setting>();
        }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>The settings.</value>
        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<Setting> Settings { get; set; }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ApplicationSettings));
            // File.Create truncates an existing file or creates a new one, and the whole list is
            // rewritten each time. The folder is created first when it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (XmlTextWriter fileWriter = new XmlTextWriter(File.Create(path), Encoding.UTF8))
            {
                // Serialize the settings
                // This can be altered with serialization attributes
                serializer.Serialize(fileWriter, this);
            }
        }

        /// <summary>
        /// Loads this instance.
        /// </summary>
        /// <returns>A new <see cref="ApplicationSettings"/> instance.</returns>
        public static ApplicationSettings Load()
        {
            // A missing file is not an error; the caller gets an empty settings list.
            if (File.Exists(path) == false)
            {
                return new ApplicationSettings();
            }

            // Load the settings file.
            XmlSerializer serializer = new XmlSerializer(typeof(ApplicationSettings));
            using (TextReader fileReader = new StreamReader(path))
            {
                try
                {
                    // Any deserialization failure, such as malformed XML or an unexpected layout,
                    // reaches the caller, so no later Save replaces the file with an empty list.
                    return (ApplicationSettings)serializer.Deserialize(fileReader);
                }
                catch (Exception)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>A System.Collections.Generic.IEnumerator`1 that can be used to iterate through the collection.</returns>
        public IEnumerator<Setting> GetEnumerator()
        {
            return this.Settings.GetEnumerator();
        }

        /// <summary>
        /// Adds the specified OBJ.
        /// </summary>
        /// <param name="item">The item.</param>
        public void Add(Setting item)
        {
            // Names are unique ignoring case, so adding "Port" when "PORT" exists throws. The item
            // must not be null, because its Name is read here.
            if (this.Contains(item.Name))
            {
                throw new InvalidDataException("Item exists");
            }

            this.Settings.Add(item);
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            this.Settings.Clear();
        }

        /// <summary>
        /// Determines whether the specified name contains.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>
        ///   <c>true</c> if the specified name contains; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(string name)
        {
            // This uses the same invariant, case-insensitive comparison as IndexOf, so
            // Contains(name) and IndexOf agree on what counts as a match.
            return this.Settings.Any(s => string.Equals(name, s.Name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns an index for the first item in the array that matches the given name.
        /// </summary>
        /// <param name="name">id of message to find</param>
        /// <returns>index of message, or -1 if message not found.</returns>
        public int IndexOf(string name)
        {
            int i = 0;
            // When nothing matches, the loop ends with i equal to Count. For example, with 3
            // settings and no match, i ends at 3 and -1 is returned.
            for (; i < this.Settings.Count(); i++)
            {
                if (string.Equals(this.Settings[i].Name, name, StringComparison.InvariantCultureIgnoreCase))
                {
                    break;
                }
            }

            if (i != this.Settings.Count())
            {
                return i;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Determines whether the specified item contains.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        ///   <c>true</c> if the specified item contains; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(Setting item)
        {
            // This overload compares whole Setting objects using the type's own equality, not the
            // name.
            return this.Settings.Contains(item);
        }

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns><c>true</c> if the specified item was removed; <c>false</c> if it wasn't.</returns>
        public bool Remove(Setting item)
        {
            // Like Contains(Setting), this matches by Setting equality, not by name.
            return this.Settings.Remove(item);
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get { return this.Settings.Count; }
        }

        /// <summary>
        /// Gets or sets the settings with the specified name.
        /// </summary>
        /// <value>The <see cref="System.Object"/>.</value>
        /// <param name="name">The name.</param>
        /// <returns>Returns value or null if the item was not found.</returns>
        public object this[string name]
        {
            get
            {
                // An unknown name gives index -1, and Settings[-1] throws
                // ArgumentOutOfRangeException, which is turned into null.
                try
                {
                    // Throws ArgumentOutOfRangeException if the index is not found.
                    return this.Settings[this.IndexOf(name)].Value;
                }
                catch (NullReferenceException)
                {
                    return null;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }

            // The setter only updates names that already exist; use Add to create a setting. Value
            // is stored as its text, so the int 5 is stored as "5".
            set
            {
                // Remove the old element and replace it with the new element, on the same position in the collection (because the order has to be preserved).
                int pos = this.IndexOf(name);

                // Setting with the name was not found in the collection, cannot save.
                if (pos == -1)
                {
                    return;
                }

                // Save old element.
                Setting oldItem = this.Settings[pos];

                // Remove old element.
                this.Settings.RemoveAt(pos);

                // Put a new element with the same position in the list.
                oldItem.Value = value?.ToString();
                // Inserting at the same index keeps the order of the list, and so the order
                // written by Save.
                this.Settings.Insert(pos, oldItem);
            }
        }
    }
}
