namespace LocalDataHandler
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using LogHandler;

    /// <summary>
    /// The binary file serializer.
    /// </summary>
    public sealed class BinarySerializer
    {
        #region Fields and Attributes 

        /// <summary>
        /// The Instance.
        /// </summary>
        private static volatile BinarySerializer instance = null;

        /// <summary>
        /// The lock.
        /// </summary>
        private static object lockInstance = new object();

        #endregion

        #region Instantiation

        /// <summary>
        /// Initializes a new instance of the <see cref="BinarySerializer"/> class.
        /// </summary>
        private BinarySerializer()
        {
        }

        /// <summary>
        /// Gets the BinarySerializer instance.
        /// </summary>
        public static BinarySerializer Instance
        {
            get
            {
                // Double-checked locking; the volatile field keeps other threads from seeing a
                // partly built instance.
                if (instance == null)
                {
                    lock (lockInstance)
                    {
                        if (instance == null)
                        {
                            instance = new BinarySerializer();
                        }
                    }
                }

                return instance;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handles the directory.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="name">
        /// The directory name.
        /// </param>
        private void HandleDir(string path, string name)
        {
            try
            {
                // The path is concatenated as is, so it must end with a separator: "data/" gives
                // "data/Temp/".
                if (!Directory.Exists(path + @"Temp/"))
                {
                    Directory.CreateDirectory(path + @"Temp/").Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }
            }
            catch (Exception e)
            {
                // A failure here is only logged; the following File.Open then fails and Save
                // returns false.
                ErrorLog.Instance.Log("BinSerializer HandleDir: " + e, false);
            }
        }

        /// <summary>
        /// Is used to save an object in binary format.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="path">The path of the directory to save the object in.</param>
        /// <param name="name">The filename for the object.</param>
        /// <param name="obj">The object.</param>
        /// <returns>True if successfully serialized the object</returns>
        public bool Save<T>(string path, string name, T obj)
        {
            FileStream fileStream = null;

            try
            {
                this.HandleDir(path, name);
                // The object is written to Temp first and only then copied over the target, so a
                // failed serialization leaves the previous file at path + name untouched.
                fileStream = File.Open(path + @"Temp/" + name, FileMode.Create);
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(fileStream, obj);
                // The stream must be closed before the copy so the data is flushed and the file is
                // not held open.
                fileStream.Close();

                if (File.Exists(path + @"Temp/" + name))
                {
                    File.Copy(path + @"Temp/" + name, path + name, true);
                }

                // The temp file is removed only after the copy; if the copy throws, it is left in
                // Temp.
                if (File.Exists(path + @"Temp/" + name) && File.Exists(path + name))
                {
                    File.Delete(path + @"Temp/" + name);
                }

                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.Log("BinSerializer Save (" + typeof(T) + "): " + e, false);
            }

            // This is reached only on an exception, and closes a stream left open when
            // serialization failed.
            if (fileStream != null)
            {
                fileStream.Close();
            }

            return false;
        }

        /// <summary>
        /// Is used to load a binary serialized object.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="path">The path of the directory where the object exists.</param>
        /// <param name="filename">The filename of the object.</param>
        /// <returns>The object itself.</returns>
        public T Load<T>(string path, string filename)
        {
            FileStream fileStream = null;

            try
            {
                // A missing file returns default(T) without any log entry.
                if (File.Exists(path + filename))
                {
                    fileStream = File.Open(path + filename, FileMode.Open);
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    // Every type named in the file is checked by DataBinder before the formatter
                    // builds it.
                    binaryFormatter.Binder = new DataBinder(typeof(T));
                    T obj = (T)binaryFormatter.Deserialize(fileStream);
                    fileStream.Close();
                    return obj;
                }
            }
            catch (Exception e)
            {
                ErrorLog.Instance.Log("BinSerializer Load (" + typeof(T) + "): " + e, false);
            }

            if (fileStream != null)
            {
                fileStream.Close();
            }

            // For reference types this is null, so callers cannot tell a missing file from a
            // failed load.
            return default(T);
        }

        #endregion

        #region Binder

        /// <summary>
        /// Lets Load build only the types the saved data is made of: those of the loaded type's
        /// own assembly (or its item type's), their lists and arrays, primitives, strings and Guids.
        /// A file holding any other type fails to load before that type is built.
        /// </summary>
        private sealed class DataBinder : SerializationBinder
        {
            private readonly Assembly dataAssembly;

            public DataBinder(Type type)
            {
                // Generic types are unwrapped through their first type argument only, e.g.
                // List<List<Foo>> resolves to Foo, so Foo's assembly becomes the allowed one.
                while (type.IsGenericType)
                {
                    type = type.GetGenericArguments()[0];
                }

                this.dataAssembly = type.Assembly;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError true, a type name that does not resolve throws; Load catches
                // it, logs it and returns default(T).
                Type type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!this.IsDataType(type))
                {
                    throw new SerializationException("Type not allowed in a data file: " + type);
                }

                return type;
            }

            private bool IsDataType(Type type)
            {
                if (type.IsArray)
                {
                    return this.IsDataType(type.GetElementType());
                }

                if (type.IsGenericType)
                {
                    // ObservableCollection's nested monitor is stored with the collection.
                    Type definition = (type.DeclaringType ?? type).GetGenericTypeDefinition();
                    return (definition == typeof(List<>) || definition == typeof(ObservableCollection<>)) && type.GetGenericArguments().All(this.IsDataType);
                }

                return type.Assembly == this.dataAssembly || type.IsPrimitive || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(TimeSpan);
            }
        }

        #endregion
    }
}
