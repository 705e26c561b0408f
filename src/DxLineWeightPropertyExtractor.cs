/*
 * Reads a line weight through the base class's method chain and reports it as text. GetDxProperty
 * repeats the base walk, including opening ObjectId.Open steps through a read-only transaction. It
 * then turns the final value into its display string with the TypeConverter registered for
 * LineWeight.
 */
using System;
using System.ComponentModel;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;
using Runtime = Autodesk.AutoCAD.Runtime;
using System.Reflection;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
    [Serializable]
    class DxLineWeightPropertyExtractor : DxGeneralPropertyExtractor
	{
		public DxLineWeightPropertyExtractor() : base()
        {
        }

        public DxLineWeightPropertyExtractor(string name, Type declaringType, string methodInfoName)
            : base(name, declaringType, methodInfoName) {}

        /// <summary>
        /// Return the DXFDataValuePair object for the Property's value
        /// </summary>
        public override IDxProperty GetDxProperty(string globalPropName)
        {
            if(m_object == null)
                return null;
            object oRet  = m_object;
            // Only entities are handled; other bound objects give no property.
            if(!(m_object is Entity))
                return null;
            using (ReadOnlyTransaction localTr = new ReadOnlyTransaction())
            {
                foreach(MethodInfo method in m_methodInfos)
                {
                    // Handled as in the base class: the transaction is started on the bound
                    // object's database at the first Open step, and the id from the previous step
                    // is opened through it.
                    if( method.DeclaringType == typeof(ObjectId) &&
                        String.Compare(method.Name, "Open", StringComparison.Ordinal) == 0)
                    {
                        ObjectId id = (ObjectId)oRet;
                        if(localTr.Transaction == null)
                        {
                            if(!localTr.Init(m_object.Database))
                                return null;
                        }
                        oRet = localTr.GetObject(id);

                    }
                    else
                    {
                        oRet = method.Invoke(oRet,  new object [] {});
                    }
                    if(oRet == null)
                        return null;
                }
            }

            // The last step's result is cast to int before conversion, so the chain must end in a
            // value that can be unboxed as int. When no converter is found, the raw value is
            // reported instead.
            TypeConverter cv = TypeDescriptor.GetConverter(typeof(LineWeight));
            if(cv == null)
                return new DxProperty(this.Name, this.DisplayName, this, m_declaringType, DefaultPropertyExtractors.DefaultPropertyFlags, oRet);
            else
            {
                // Flags are always the defaults here, not m_flags.
                return new DxProperty(this.Name, this.DisplayName, this, m_declaringType, DefaultPropertyExtractors.DefaultPropertyFlags, cv.ConvertToString((int)oRet));
            }

        }
    }
}
