#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// Lets a project file name only the types that a project is made of, so that loading one
    /// creates no other objects. Assemblies are found by simple name, as the formatter's Simple
    /// style finds them.
    /// </summary>
    sealed class ProjectBinder : SerializationBinder
    {
        private static readonly Assembly[] s_projectAssemblies = { typeof(SDXProject).Assembly, typeof(MediaInfo).Assembly, typeof(IContainer).Assembly };
        private static readonly Type[] s_systemTypes = { typeof(Guid), typeof(FileAttributes), typeof(List<>) };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), name => Assembly.Load(name.Name), null, true);

            if (!IsProjectType(type))
            {
                throw new SerializationException("A project file may not hold the type " + typeName);
            }

            return type;
        }

        private static bool IsProjectType(Type type)
        {
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return IsProjectType(type.GetGenericTypeDefinition()) && Array.TrueForAll(type.GetGenericArguments(), IsProjectType);
            }

            return Array.IndexOf(s_projectAssemblies, type.Assembly) >= 0 || Array.IndexOf(s_systemTypes, type) >= 0;
        }
    }
}
