using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// The block template as it was saved before templates were JSON: a binary-formatted object
    /// holding the names of the blocks to extract and the attribute tags or legacy property names
    /// (such as "X insertion point") to extract from them.
    /// </summary>
    [Serializable]
    internal class DxLegacyBinaryTemplate
    {
        private ArrayList m_blockList = new ArrayList();
        private ArrayList m_attributeList = new ArrayList();

        /// <summary>
        /// Block names, as strings.
        /// </summary>
        public ArrayList BlockList
        {
            get { return m_blockList; }
        }

        /// <summary>
        /// Attribute tags and legacy property names, as strings.
        /// </summary>
        public ArrayList AttributeList
        {
            get { return m_attributeList; }
        }

        /// <summary>
        /// Reads the template saved in the file; a file that holds no legacy template leaves both
        /// lists empty.
        /// </summary>
        public void LoadFromFile(string filename)
        {
            using (Stream fs = File.Open(filename, FileMode.Open, FileAccess.Read))
            {
                DxLegacyBinaryTemplate saved = null;
                try
                {
                    saved = new BinaryFormatter().Deserialize(fs) as DxLegacyBinaryTemplate;
                }
                catch (System.Runtime.Serialization.SerializationException) { }

                if (saved != null)
                {
                    m_blockList = saved.m_blockList ?? new ArrayList();
                    m_attributeList = saved.m_attributeList ?? new ArrayList();
                }
            }
        }
    }
}
