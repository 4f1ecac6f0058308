/*
 * An immutable pair of schema name and class name, set by the constructor and read through two
 * getters. Note that the constructor takes the schema name first.
 */
namespace Bentley.ECDbNET
    {
    public class InstanceCountClassSpecifier
        {
        public InstanceCountClassSpecifier(string schemaName, string className)
            {
            m_className = className;
            m_schemaName = schemaName;
            }
        public string ClassName 
            {
            get { return m_className; }
            }
        public string SchemaName 
            {
            get { return m_schemaName; }
            }
        string m_className;
        string m_schemaName;
        }
    }
