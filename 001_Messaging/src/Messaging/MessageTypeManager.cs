using System;
namespace Messaging {

    /**
     * A class that can instantiate instances of messages.
     *
     * By default, we cannot instantiate types for a few reasons. First, we want
     * to prevent this behavior for security reasons, since we have some cateogry
     * of messages that are for administrative actions, and we might not want 2
     * allow such a thing without validating the context of the session. Second,
     * types might embed further objects without any standard way to instantiate.
     * 
     * Therefore, we build the concept of overridding instantiation via register-
     * ing a callback that is invoked on creation of a particular message type.
     *
     * 
     **/
    public static class MessageTypeManager {
        /// <summary>
        /// Registered or cached factories are tried first. Otherwise the first loaded assembly that
        /// has a concrete IMessage with a public parameterless constructor under that full name is
        /// used. A registered callback runs while the map lock is held, which blocks other lookups.
        /// </summary>
        public static IMessage GetInstance(string name) {
            MessageInstantiateFunction f;
            lock(__instantiatemap) {
                if(__instantiatemap.TryGetValue(name, out f)) {
                    return f();
                }
            }
            Type tp = null;
            foreach(System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                Type t = a.GetType(name);
                if(t != null && !t.IsAbstract && typeof(IMessage).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null) {
                    tp = t;
                    break;
                }
            }
            // A miss is not cached, so each later call for the same name scans the assemblies
            // again.
            if(tp == null) {
                DynamicMessage dm = new DynamicMessage();
                Base.Log.WriteTrace("Creating DynamicMessage for Type: " + name);
                dm.MessageTypeName = name;
                return dm;
            }
            var cons = tp.GetConstructor(Type.EmptyTypes);
            // Caches the constructor so later calls skip the assembly scan.
            MessageInstantiateFunction newf = () => { return (IMessage)cons.Invoke(__emptyobjects); };
            lock(__instantiatemap) {
                __instantiatemap[name] = newf;
            }
            return newf();
        }


        /// <summary>
        /// Keyed by FullName to match the names passed to GetInstance. It replaces any earlier
        /// registration or cached factory.
        /// </summary>
        public static void RegisterCustomInstantiate(Type tp, MessageInstantiateFunction cb) {
            lock(__instantiatemap) {
                __instantiatemap[tp.FullName] = cb;
            }
        }

        /// <summary>
        /// One shared empty argument array, used for every parameterless constructor call.
        /// </summary>
        private static readonly object[] __emptyobjects = new object[0];
        private static System.Collections.Generic.Dictionary<string, MessageInstantiateFunction> __instantiatemap = 
            new System.Collections.Generic.Dictionary<string, MessageInstantiateFunction>();
    }
}
