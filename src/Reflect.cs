/*
 * Reads, writes and invokes members of game objects by name through reflection, turning failures
 * into null or false returns instead of exceptions. Lookups search public, non-public, instance
 * and static members, and try a field before a property of the same name. Call first checks that
 * the target is still alive, then finds a method by name and argument count up its base-type
 * chain. It converts each argument to its parameter type with Coerce and reports a missing method
 * or a thrown exception through Plugin.LogOnce.
 */
using System;
using System.Reflection;

namespace TrollPack
{
    internal static class Reflect
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.Static;

        public static Type FindType(string name)
        {
            // Any exception from Harmony's type lookup becomes null, so callers only need a null
            // check.
            try { return HarmonyLib.AccessTools.TypeByName(name); } catch { return null; }
        }

        public static object StaticField(string typeName, string field)
        {
            try
            {
                Type t = FindType(typeName);
                if (t == null) return null;
                // A field wins over a property with the same name, and a static property is read
                // with no index arguments.
                FieldInfo f = t.GetField(field, All);
                if (f != null) return f.GetValue(null);
                PropertyInfo p = t.GetProperty(field, All);
                return p != null ? p.GetValue(null, null) : null;
            }
            catch { return null; }
        }

        public static object Field(object o, string name)
        {
            if (o == null) return null;
            try
            {
                Type t = o.GetType();
                FieldInfo f = t.GetField(name, All);
                if (f != null) return f.GetValue(o);
                PropertyInfo p = t.GetProperty(name, All);
                return p != null ? p.GetValue(o, null) : null;
            }
            catch { return null; }
        }

        public static bool SetField(object o, string name, object value)
        {
            if (o == null) return false;
            try
            {
                FieldInfo f = o.GetType().GetField(name, All);
                // Only fields are written, unlike the readers, which fall back to properties, so a
                // property name returns false here.
                if (f == null) return false;
                f.SetValue(o, Coerce(value, f.FieldType));
                return true;
            }
            catch { return false; }
        }

        // Unity objects are "fake null": a destroyed one is non-null in C# but == null to Unity,
        // so 'Alive' uses Unity's own == for them.
        public static bool Alive(object o)
        {
            if (o == null) return false;
            UnityEngine.Object u = o as UnityEngine.Object;
            return !(o is UnityEngine.Object) || u != null;
        }

        public static bool Call(object target, string method, params object[] args)
        {
            if (!Alive(target)) return false;
            try
            {
                // Matching uses only the name and the parameter count. For example, Call(x, "Foo",
                // 1) against Foo(int) and Foo(string) takes whichever one is found first.
                MethodInfo m = FindMethod(target.GetType(), method, args.Length);
                // The log keys are built from the method name with separate "missing:" and "fail:"
                // prefixes, so the two kinds of failure stay distinct per method.
                if (m == null) { Plugin.LogOnce("missing:" + method, "Method not found: " + method); return false; }
                ParameterInfo[] ps = m.GetParameters();
                object[] coerced = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) coerced[i] = Coerce(args[i], ps[i].ParameterType);
                m.Invoke(target, coerced);
                return true;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the TargetInvocationException that Invoke wraps around
                // an exception thrown inside the called method, so the message shows the inner
                // cause.
                string msg = e.GetBaseException().Message;
                Plugin.LogOnce("fail:" + method, "Call failed: " + method + " -> " + msg);
                return false;
            }
        }

        private static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            for (Type t = type; t != null; t = t.BaseType) // walk base types so inherited methods are found
            {
                // DeclaredOnly limits each pass to the current type, so a match declared on a
                // derived type is found before one on its base.
                MethodInfo[] ms = t.GetMethods(All | BindingFlags.DeclaredOnly);
                for (int i = 0; i < ms.Length; i++)
                    if (ms[i].Name == name && ms[i].GetParameters().Length == paramCount) return ms[i];
            }
            return null;
        }

        private static object Coerce(object arg, Type pt)
        {
            if (arg == null) return null;
            // The checks run in order. An argument already of the parameter type passes untouched,
            // and an enum parameter is built from an integer via Enum.ToObject. A primitive is
            // converted with invariant culture, so a boxed int 3 becomes 3f for a float. Anything
            // else passes as it is, and a mismatch then throws inside the caller's try.
            if (pt.IsInstanceOfType(arg)) return arg;
            if (pt.IsEnum) return Enum.ToObject(pt, arg);
            if (pt.IsPrimitive) return Convert.ChangeType(arg, pt, System.Globalization.CultureInfo.InvariantCulture);
            return arg;
        }
    }
}
