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
                case string[] v:
                    pkg.Write(v.Length);
                    foreach (string s in v) pkg.Write(s);
                    break;
                case HitData v: WriteHit(pkg, v); break;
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
        if (type == typeof(string[]))
        {
            var list = new string[pkg.ReadInt()];
            for (int i = 0; i < list.Length; i++) list[i] = pkg.ReadString();
            return list;
        }
        if (type == typeof(HitData)) return ReadHit(pkg);
        throw new ArgumentException("Can't read an argument of type " + type.Name);
    }

    // A hit as it goes over the network: its damage, flags and figures, the points and its attacker (not the collider).
    private static void WriteHit(ZPackage pkg, HitData hit)
    {
        HitData.DamageTypes d = hit.m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit })
            pkg.Write(f);
        pkg.Write(hit.m_dodgeable);
        pkg.Write(hit.m_blockable);
        pkg.Write(hit.m_ranged);
        pkg.Write(hit.m_ignorePVP);
        pkg.Write(hit.m_toolTier);
        pkg.Write(hit.m_pushForce);
        pkg.Write(hit.m_backstabBonus);
        pkg.Write(hit.m_staggerMultiplier);
        pkg.Write(hit.m_point);
        pkg.Write(hit.m_dir);
        pkg.Write(hit.m_statusEffect ?? "");
        pkg.Write((int)hit.m_hitType);
        pkg.Write((int)hit.m_skill);
        pkg.Write(hit.m_skillRaiseAmount);
        pkg.Write(hit.m_healthReturn);
        pkg.Write(hit.m_attacker);
    }

    private static HitData ReadHit(ZPackage pkg)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = pkg.ReadSingle();
        hit.m_damage.m_blunt = pkg.ReadSingle();
        hit.m_damage.m_slash = pkg.ReadSingle();
        hit.m_damage.m_pierce = pkg.ReadSingle();
        hit.m_damage.m_chop = pkg.ReadSingle();
        hit.m_damage.m_pickaxe = pkg.ReadSingle();
        hit.m_damage.m_fire = pkg.ReadSingle();
        hit.m_damage.m_frost = pkg.ReadSingle();
        hit.m_damage.m_lightning = pkg.ReadSingle();
        hit.m_damage.m_poison = pkg.ReadSingle();
        hit.m_damage.m_spirit = pkg.ReadSingle();
        hit.m_dodgeable = pkg.ReadBool();
        hit.m_blockable = pkg.ReadBool();
        hit.m_ranged = pkg.ReadBool();
        hit.m_ignorePVP = pkg.ReadBool();
        hit.m_toolTier = pkg.ReadShort();
        hit.m_pushForce = pkg.ReadSingle();
        hit.m_backstabBonus = pkg.ReadSingle();
        hit.m_staggerMultiplier = pkg.ReadSingle();
        hit.m_point = pkg.ReadVector3();
        hit.m_dir = pkg.ReadVector3();
        hit.m_statusEffect = pkg.ReadString();
        hit.m_hitType = (HitData.HitType)pkg.ReadInt();
        hit.m_skill = (Skills.SkillType)pkg.ReadInt();
        hit.m_skillRaiseAmount = pkg.ReadSingle();
        hit.m_healthReturn = pkg.ReadSingle();
        hit.m_attacker = pkg.ReadZDOID();
        return hit;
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
