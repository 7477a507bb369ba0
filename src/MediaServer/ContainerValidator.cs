/*
 * Chooses a per-server policy for which content-directory container ids are accepted and which
 * ContainerInfo describes each one. A static constructor registers a permissive default under "*"
 * and, for every ContainerValidatorAttribute on any type in the assembly, one instance keyed by
 * its ModelString; FromServer then picks one by the device's ModelName. The subclass here loads
 * its known containers from an XML resource and accepts long ids without lookup.
 */
namespace DMCStack.MediaServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Xml;
    using UPNPAVTOOLKITlib;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ContainerValidatorAttribute : Attribute
    {
        public string ModelString = string.Empty;
        public string ModelSubstring = string.Empty;
    }

    internal class ContainerValidator
    {
        /// <summary>
        /// Keys compare case-sensitively with the default string comparer, so a model name must
        /// match exactly.
        /// </summary>
        private static readonly Dictionary<string, ContainerValidator> RegisteredValidators = new Dictionary<string, ContainerValidator>();

        static ContainerValidator()
        {
            // Added before the scan, so an attribute whose ModelString is "*" or repeats another
            // one makes Add throw and the type initializer fail.
            RegisteredValidators.Add("*", new ContainerValidator());
            foreach (Type type in typeof(ContainerValidator).Assembly.GetTypes())
            {
                foreach (var attribute in type.GetCustomAttributes(typeof(ContainerValidatorAttribute), true))
                {
                    // Each attribute creates its own instance, so a class carrying two attributes
                    // is constructed, and loads its settings, twice.
                    RegisteredValidators.Add(((ContainerValidatorAttribute)attribute).ModelString, Activator.CreateInstance(type) as ContainerValidator);
                }
            }
        }

        public static ContainerValidator FromServer(IUPnPDevice server)
        {
            // A ModelName that is not registered exactly, including one differing only in case,
            // falls back to the default validator.
            if (RegisteredValidators.ContainsKey(server.ModelName))
                return RegisteredValidators[server.ModelName];
            return RegisteredValidators["*"];
        }

        /// <summary>
        /// Default policy: every id is valid.
        /// </summary>
        public virtual bool IsValid(string id)
        {
            return true;
        }

        /// <summary>
        /// The default returns a fresh empty ContainerInfo rather than null.
        /// </summary>
        public virtual ContainerInfo GetContainer(string id)
        {
            return new ContainerInfo();
        }
    }

    [ContainerValidator(ModelString = "Windows Media Connect")]
    [ContainerValidator(ModelString = "Windows Media Player Sharing")]
    class WmpContainerValidator : ContainerValidator
    {
        List<ContainerInfo> ValidContainers = new List<ContainerInfo>();

        public WmpContainerValidator()
        {
            LoadSettings();
        }


        /// <summary>
        /// Reads every Container element from the packaged Containers.xml in document order; an
        /// exception here escapes the constructor and therefore the static constructor that creates
        /// this instance.
        /// </summary>
        private void LoadSettings()
        {
	        XmlReader myReader = null;
	        try
	        {
                System.Windows.Resources.StreamResourceInfo res = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Containers.xml"));
                myReader = new XmlTextReader(res.Stream);

                while (myReader.Read())
                {
                    switch (myReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (myReader.Name)
                            {
                                case "Container":
                                    // Missing attributes become empty strings, and missing or
                                    // unparsable booleans become false.
                                    ValidContainers.Add(new ContainerInfo
                                    {
                                        ID = GetStringVal(myReader, "ID"),
                                        Name = GetStringVal(myReader, "Name"),
                                        IsAlbum = GetBoolVal(myReader, "IsAlbum"),
                                        IsTop = GetBoolVal(myReader, "IsTop"),
                                        SearchKey = GetStringVal(myReader, "SearchKey"),
                                    });
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }

                }
	    
	        }
	        finally
	        {
	            if (myReader != null)
	               myReader.Close();
	        }
        }

        private bool GetBoolVal(XmlReader reader, string id)
        {
            bool val;
            string str = GetStringVal(reader, id);
            if (bool.TryParse(str, out val))
                return val;
            return false;
        }

        private string GetStringVal(XmlReader reader, string id)
        {
            string str = reader.GetAttribute(id);
            if (str == null)
                return string.Empty;
            return str;
        }

        public override bool IsValid(string id)
        {
            // Ids longer than four characters are accepted without lookup, so "12345" is valid,
            // while "7" is valid only if a listed container has ID "7", compared ignoring case.
            if (id.Length > 4)
                return true;

            return ValidContainers.Exists(c => c.ID.Equals(id, StringComparison.OrdinalIgnoreCase));
        }

        public override ContainerInfo GetContainer(string id)
        {
            // SingleOrDefault throws if two listed containers share the ID when case is ignored;
            // no match gives an empty ContainerInfo.
            ContainerInfo info = ValidContainers.SingleOrDefault(c => c.ID.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (info == null)
                return new ContainerInfo();
            return info;
        }
    }
}
