/*
 * Reads one property value from an AutoCAD object by following a chain of parameterless methods
 * found by reflection. The constructor splits a dotted path into steps and resolves a MethodInfo
 * for each one. Each step is looked up on the return type of the step before it, unless a
 * "(TypeName)" prefix switches the type. InitExtract binds the object to read, and GetDxProperty
 * walks the chain from that object, opening ObjectId steps through a read-only transaction, and
 * wraps the final value in a DxProperty. DoneExtract releases the object again.
 */
using System;
using System.Text.Json.Nodes;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Runtime = Autodesk.AutoCAD.Runtime;
using System.Reflection;
using Autodesk.AutoCAD.JsonSerializable;
using System.Diagnostics.CodeAnalysis;


namespace Autodesk.AutoCAD.DataExtraction
{
    [Serializable]
    class DxGeneralPropertyExtractor : IDxPropertyExtractor , IJsonSerializable
    {
        protected Type m_declaringType;
        /// <summary>
        /// Path pieces from the constructor's methodInfoName; m_methodInfos holds the resolved
        /// method for each piece at the same index.
        /// </summary>
        protected string[] m_methodInfoNames;
        protected MethodInfo[] m_methodInfos;
        protected string m_name;
        /// <summary>
        /// Object bound by InitExtract and read by GetDxProperty; it is null outside an extraction
        /// and is not restored from JSON.
        /// </summary>
        [NonSerialized]
        protected DBObject m_object;
        [NonSerialized]
        protected string m_displayName; // the name displayed in the property inspector
        protected PropertyFlags m_flags = DefaultPropertyExtractors.DefaultPropertyFlags;

        public DxGeneralPropertyExtractor()
        {
        }

        public DxGeneralPropertyExtractor(string name, Type declaringType, string methodInfoName)
            : this(name, declaringType, methodInfoName, DefaultPropertyExtractors.DefaultPropertyFlags)
        {
        }

        public void FromJsonNode(JsonNode jsonNode)
        {
            // Restores the fields the reflection constructor fills; m_object stays null until
            // InitExtract, and the display name is looked up again on first use.
            m_declaringType = JsonHelper.DeserializeFromJson<Type>(jsonNode["declaringType"]);
            m_methodInfoNames = JsonHelper.DeserializeFromJson<string[]>(jsonNode["methodInfoNames"]);
            m_methodInfos = JsonHelper.DeserializeFromJson<MethodInfo[]>(jsonNode["methodInfos"]);
            m_name = JsonHelper.DeserializeFromJson<string>(jsonNode["name"]);
            m_flags = JsonHelper.DeserializeFromJson<PropertyFlags>(jsonNode["flags"]);

        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }

        public DxGeneralPropertyExtractor(string name, Type declaringType, string methodInfoName, PropertyFlags flags)
        {
            m_name = name;
            m_declaringType = declaringType;

            m_flags = flags;

            // Example: "A.(T)B" splits into "A" and "(T)B". "A" is looked up on declaringType;
            // splitting "(T)B" at ")" gives type name "T" and step "B", so B is sought on T rather
            // than on A's return type.
            m_methodInfoNames = methodInfoName.Split('.');

            if(m_methodInfoNames == null || m_methodInfoNames.Length == 0)
                return;

            Type tp = declaringType;
            this.m_methodInfos = new MethodInfo[m_methodInfoNames.Length];
            for(int i=0;i<m_methodInfoNames.Length; i++)
            {
                string stepName = m_methodInfoNames[i];

                string [] parts = stepName.Split(')');
                if( parts != null && parts.Length > 1)
                {
                    stepName = parts[1];
                    string typeName = parts[0].TrimStart('(');
                    // The type name is tried as given first, then as a type in the
                    // DatabaseServices namespace of the assembly that defines Database. If both
                    // fail, tp is null, FindMethodInfo gives null and resolution stops.
                    tp = Type.GetType(typeName);
                    if(tp == null)
                    {
                        tp = typeof(Database).Assembly.GetType("Autodesk.AutoCAD.DatabaseServices."+typeName);
                    }
                }
                MethodInfo method = FindMethodInfo(tp, stepName);
                // On an unresolved step the constructor stops early, leaving this slot and all
                // later slots null in the array; GetDxProperty then gives no property.
                if(method == null)
                    return;

                m_methodInfos[i] = method;
                // The next step without a type prefix is looked up on this return type.
                tp = method.ReturnType;
            }
        }

        protected MethodInfo FindMethodInfo(Type tp, string name)
        {
            // GetMember returns fields, properties and methods of that name, and only a MethodInfo
            // is accepted. A step must therefore name a method, such as a property getter "get_X"
            // rather than "X". Among overloads, the first method in reflection order wins.
            MemberInfo[] arMems = tp?.GetMember(name);
            if(arMems == null || arMems.Length == 0)
                return null;

            foreach(MemberInfo info in arMems)
            {
                if(info is MethodInfo) //note is can contain the same name
                    return info as MethodInfo;
            }
            return null;
        }

        /// <summary>
        /// Return the string name of the Property
        /// </summary>
        public virtual string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        protected virtual string DisplayName
        {
            get
            {
                // The lookup is repeated on each call until a non-empty name is cached; a missing
                // resource falls back to the property's own name.
                if(m_displayName == null || m_displayName.Length == 0)
                {
                    try
                    {
                        m_displayName = LocalResources.GetString(m_name);
                    }
                    catch(System.Resources.MissingManifestResourceException)
                    {
                        m_displayName = m_name;
                    }
                }
                return m_displayName;
            }
        }

        public virtual Type InputType
        {
            get
            {
                return m_declaringType;
            }
        }

        public virtual bool InitExtract(DBObject obj)
        {
            if(obj == null)
                return false;
            Type tp = obj.GetType();
            // Accepts the declaring type itself or any class derived from it; a refused object
            // leaves any earlier binding in place.
            if((tp != InputType) && !tp.IsSubclassOf(InputType))
                return false;
            m_object = obj;

            return true;
        }

        public virtual void DoneExtract()
        {
            m_object = null;
        }

        public virtual string[] GetDxPropertyNames()
        {
            return new string[] {m_name};
        }

        public virtual PropertyFlags Flags
        {
            get
            {
                return m_flags;
            }
        }

        /// <summary>
        /// Return the DXFDataValuePair object for the Property's value
        /// </summary>
        public virtual IDxProperty GetDxProperty(string globalPropName)
        {
            // Without a prior successful InitExtract there is nothing to read.
            if(m_object == null)
                return null;
            object oRet  = m_object;
            using (ReadOnlyTransaction localTr = new ReadOnlyTransaction())
            {
                // Each step's result becomes the target of the next; an unresolved step or any null
                // result ends the walk with no property.
                foreach(MethodInfo method in m_methodInfos)
                {
                    if(method == null)
                        return null;
                    // An ObjectId.Open step is not invoked by reflection. Instead the id produced
                    // by the previous step is opened through the local read-only transaction,
                    // which is started on the bound object's database the first time such a step
                    // occurs.
                    if(method.DeclaringType == typeof(ObjectId) &&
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
                        // Every other step is called with an empty argument array on the previous
                        // result, so only parameterless methods can be used.
                        oRet = method.Invoke(oRet,  new object [] {});
                    }
                    if(oRet == null)
                        return null;
                }

                // The value from the last step is wrapped with this extractor's name, localized
                // display name, declaring type and flags.
                return new DxProperty(this.Name, this.DisplayName, this, m_declaringType, m_flags, oRet);
            }
        }
    }
}
