// Stand-in helper for the game's RPC parameter packing (the game keeps this inside ZRpc/ZRoutedRpc): writes call
// arguments into a ZPackage and reads them back by the handler's parameter types.
using System;
using UnityEngine;

internal static class ZRpcArgs
{
    public static void Write(ZPackage pkg, object[] args)
    {
        foreach (object arg in args ?? Array.Empty<object>())
        {
            switch (arg)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case char v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case Vector2s v: pkg.Write(v); break;
                case HitData v: v.Serialize(pkg); break;
                case string[] v:
                    pkg.Write(v.Length);
                    foreach (string s in v) pkg.Write(s);
                    break;
                case null: pkg.Write(""); break;
                default: throw new ArgumentException("Can't send an argument of type " + arg.GetType().Name);
            }
        }
    }

    public static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(char)) return pkg.ReadChar();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(Vector2s)) return pkg.ReadVector2s();
        if (type == typeof(HitData))
        {
            var hit = new HitData();
            hit.Deserialize(pkg);
            return hit;
        }
        if (type == typeof(string[]))
        {
            var list = new string[pkg.ReadInt()];
            for (int i = 0; i < list.Length; i++) list[i] = pkg.ReadString();
            return list;
        }
        throw new ArgumentException("Can't read an argument of type " + type.Name);
    }

    /// <summary>Calls a handler with the sender first (when it takes one) and the rest read from the package.</summary>
    public static void Call(Delegate handler, object first, ZPackage pkg)
    {
        var parameters = handler.Method.GetParameters();
        var values = new object[parameters.Length];
        int start = 0;
        if (parameters.Length > 0 && first != null)
        {
            values[0] = first;
            start = 1;
        }
        for (int i = start; i < parameters.Length; i++) values[i] = Read(pkg, parameters[i].ParameterType);
        handler.DynamicInvoke(values);
    }
}
