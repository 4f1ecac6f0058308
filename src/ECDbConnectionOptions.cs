/*
 * Describes and converts the connection settings for an ECDb file. ConnectionFormat builds, once,
 * a description with file-system browsing, a localized file filter and a single OpenMode choice
 * field. ConnectionInfoObject turns the options into ConnectionInfo field values and parses them
 * back. Only OpenMode travels through ConnectionInfo; Encoding and PageSize live only as
 * properties on the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Resources;
using System.Reflection;

using Bentley.ECSystem.Repository;

namespace Bentley.ECDbNET
    {
    public class ECDbConnectionOptions
        {
        #region Public methods
        internal const string EncodingId = "Encoding";
        internal const string PageSizeId = "PageSize";
        /// <summary>
        /// The field ID that links the format description, the ConnectionInfo built from the
        /// options and the parsing in CreateConnectionOptions.
        /// </summary>
        internal const string OpenModeId = "OpenMode";
        /// <summary>
        /// Built on the first read of ConnectionFormat and then returned to every later caller.
        /// </summary>
        private static ConnectionFormatInfo s_formatInfo;

        #region String helpers
        private static ResourceManager s_resourceManager = null;
        /// <summary>
        /// A null key returns null. Otherwise the ResourceManager for "LocalizableStrings" in this
        /// assembly is created on first use. A key with no string yields a visible placeholder: a
        /// missing "OpenMode_Create" returns "XX-&lt;OpenMode_Create&gt;-XX".
        /// </summary>
        private static string GetString(string key)
            {
            // This says "it is an error to have a null resource key string"
            if (null == key)
                return null;

            if (null == s_resourceManager)
                {
                Assembly thisAssembly = Assembly.GetAssembly(typeof(ECDbConnectionOptions));
                s_resourceManager = new ResourceManager("LocalizableStrings", thisAssembly);
                }

            // GetString can return null if the localization string does not exist.
            string localizedString = null;
            if (null != s_resourceManager)
                localizedString = s_resourceManager.GetString(key);

            return (null != localizedString) ? localizedString : string.Format(System.Globalization.CultureInfo.InvariantCulture, "XX-<{0}>-XX", key);
            }
        #endregion

        /// <summary>
        /// Later reads return the same cached object, so changes a caller makes to it are seen by
        /// every other caller.
        /// </summary>
        public static ConnectionFormatInfo ConnectionFormat
            {
            get
                {
                if (null != s_formatInfo)
                    {
                    return s_formatInfo;
                    }

                s_formatInfo = new ConnectionFormatInfo();

                s_formatInfo.LocationBrowsing = ConnectionFormatInfo.LocationBrowsingType.FileSystem;
                s_formatInfo.FileFilter = GetString ("RepositoryFileTypes");

                // Initialize the extra formatting information specific to ECDb connection options.
                s_formatInfo.Fields = new ConnectionFormatFieldInfo[1];
                s_formatInfo.Fields[0] = new ConnectionFormatFieldInfo();
                s_formatInfo.Fields[0].ID = OpenModeId;
                s_formatInfo.Fields[0].DisplayName = GetString ("OpenModeDisplayLabel");
                s_formatInfo.Fields[0].AllowCustomValue = false;
                // Values come from Enum.GetNames in declaration order: ReadOnly, ReadWrite,
                // Create, SharedCache. The DisplayValues below must follow the same order, so a
                // new OpenModeOption member needs its label added at the matching position.
                s_formatInfo.Fields[0].Values = Enum.GetNames(typeof(OpenModeOption));
                s_formatInfo.Fields[0].DisplayValues = new string[]
                    {
                    GetString ("OpenMode_ReadOnly"),
                    GetString ("OpenMode_ReadWrite"),
                    GetString ("OpenMode_Create"),
                    GetString ("OpenMode_SharedCache")
                    };

                return s_formatInfo;
                }
            }
        /// <summary>
        /// Produces one field per format field. The OpenMode field carries the enum name, for
        /// example "ReadWrite", and any other field gets an empty string. A new ConnectionInfo is
        /// built on each call.
        /// </summary>
        private ConnectionInfo CreateConnectionInfoObjectFromOptions()
            {
            ConnectionFormatInfo formatInfo = ECDbConnectionOptions.ConnectionFormat;

            List<ConnectionFieldInfo> connectionFields = new List<ConnectionFieldInfo>();
            foreach (ConnectionFormatFieldInfo formatField in formatInfo.Fields)
                {
                ConnectionFieldInfo connectionField = new ConnectionFieldInfo();
                connectionField.ID = formatField.ID;
                if (ECDbConnectionOptions.OpenModeId == connectionField.ID)
                    connectionField.Value = Enum.GetName(typeof(OpenModeOption), this.OpenMode);
                else
                    connectionField.Value = "";

                connectionFields.Add(connectionField);
                }

            ConnectionInfo connectionInfo = new ConnectionInfo();
            connectionInfo.Fields = connectionFields.ToArray();
            return connectionInfo;
            }
        /// <summary>
        /// OpenMode is first reset to ReadWrite, which stays when the info is null or lacks the
        /// field. Enum.Parse is case-sensitive, so "readonly" or an empty value throws instead of
        /// falling back. Encoding and PageSize are left untouched.
        /// </summary>
        private void CreateConnectionOptions(ConnectionInfo connectionInfo)
            {
            this.OpenMode = OpenModeOption.ReadWrite;

            if (null != connectionInfo)
                {
                ConnectionFieldInfo openModeField = connectionInfo.GetField(OpenModeId);
                if (null != openModeField)
                    this.OpenMode = (OpenModeOption)System.Enum.Parse(typeof(OpenModeOption), openModeField.Value);
                }
            }
        #endregion

        #region Public members
        /// <summary>
        /// Reading builds a fresh ConnectionInfo. Assigning re-parses it, which sets OpenMode back
        /// to ReadWrite if the new value has no OpenMode field.
        /// </summary>
        public ConnectionInfo ConnectionInfoObject
            {
            get { return CreateConnectionInfoObjectFromOptions(); }
            set { CreateConnectionOptions(value); }
            }

        public ECDbConnectionOptions (ConnectionInfo connectionInfo)
            {
            this.CreateConnectionOptions(connectionInfo);
            }
        /// <summary>
        /// Equivalent to passing null: OpenMode becomes ReadWrite, while Encoding and PageSize keep
        /// their zero values, Utf8 and Default.
        /// </summary>
        public ECDbConnectionOptions ()
            {
            this.CreateConnectionOptions(null);
            }

        public EncodingOption Encoding
            {
            get { return m_encoding; }
            set { m_encoding = value; }
            }
        public PageSizeOption PageSize
            {
            get { return m_pageSize; }
            set { m_pageSize = value; }
            }
        public OpenModeOption OpenMode
            {
            get { return m_openMode; }
            set { m_openMode = value; }
            }
        #endregion

        #region Private members
        private EncodingOption m_encoding;
        private PageSizeOption m_pageSize;
        private OpenModeOption m_openMode;
        #endregion

        }

    /// <summary>
    /// How a file is opened; the names are the values of the OpenMode field, in the order of its
    /// display labels.
    /// </summary>
    public enum OpenModeOption
        {
        ReadOnly,
        ReadWrite,
        Create,
        SharedCache,
        }

    /// <summary>
    /// The text encoding of a file that is created.
    /// </summary>
    public enum EncodingOption
        {
        Utf8,
        Utf16,
        }

    /// <summary>
    /// The page size in bytes of a file that is created; Default keeps SQLite's.
    /// </summary>
    public enum PageSizeOption
        {
        Default = 0,
        Page1K = 1024,
        Page2K = 2048,
        Page4K = 4096,
        Page8K = 8192,
        Page16K = 16384,
        Page32K = 32768,
        Page64K = 65536,
        }
    }
