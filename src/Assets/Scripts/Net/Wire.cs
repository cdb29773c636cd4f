/*
 * Encodes and decodes the game's network messages as flat byte sequences in FastBufferWriter and
 * FastBufferReader buffers. Begin writes the MsgType byte, then one of the Write overloads appends
 * the body. Each Read method starts at the body, so the type byte must already have been consumed,
 * and it must read the same fields, in the same order and widths, that its Write wrote. Several
 * bodies drop the vertical axis and rebuild it from SceneRefs heights on read, and map indices,
 * colours and names are clamped or sanitised as they pass through. The connect-payload helpers
 * stand apart: they build and parse a standalone byte array rather than a typed message.
 */
using System;
using System.Collections.Concurrent;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WeTank
{
    // ------------------------------------------------------------------------
    // Message framing.
    //
    // The first byte is the message type; everything after it is a fixed
    // layout built with FastBufferWriter.WriteValueSafe.
    // ------------------------------------------------------------------------
    public static class Wire
    {
        public const string Channel = "wtt";

        // ----- writing --------------------------------------------------------

        public static FastBufferWriter Begin(MsgType type, int capacity = 128)
        {
            // The writer starts at capacity bytes and can grow to at most 16384. It uses the Temp
            // allocator, so the caller owns the returned writer and must dispose it.
            var w = new FastBufferWriter(capacity, Allocator.Temp, 16384);
            // The type byte goes first so a receiver can pick the right Read method before
            // touching the body.
            WriteByte(ref w, (byte)type);
            return w;
        }

        /// <summary>
        /// These wrappers use the Safe variants, which check for space and grow the writer up to
        /// its maximum size instead of writing out of bounds.
        /// </summary>
        public static void WriteByte(ref FastBufferWriter w, byte v) => w.WriteValueSafe(in v);
        public static void WriteBool(ref FastBufferWriter w, bool v) => w.WriteValueSafe(in v);
        public static void WriteUShort(ref FastBufferWriter w, ushort v) => w.WriteValueSafe(in v);
        public static void WriteShort(ref FastBufferWriter w, short v) => w.WriteValueSafe(in v);
        public static void WriteInt(ref FastBufferWriter w, int v) => w.WriteValueSafe(in v);
        public static void WriteULong(ref FastBufferWriter w, ulong v) => w.WriteValueSafe(in v);
        public static void WriteFloat(ref FastBufferWriter w, float v) => w.WriteValueSafe(in v);
        public static void WriteDouble(ref FastBufferWriter w, double v) => w.WriteValueSafe(in v);
        public static void WriteVector3(ref FastBufferWriter w, Vector3 v) => w.WriteValueSafe(in v);
        /// <summary>
        /// A null string is sent as empty, so the reader never sees a missing value.
        /// </summary>
        public static void WriteString(ref FastBufferWriter w, string v) => w.WriteValueSafe(v ?? "");

        // ----- reading --------------------------------------------------------

        public static byte ReadByte(ref FastBufferReader r) { r.ReadValueSafe(out byte v); return v; }
        public static bool ReadBool(ref FastBufferReader r) { r.ReadValueSafe(out bool v); return v; }
        public static ushort ReadUShort(ref FastBufferReader r) { r.ReadValueSafe(out ushort v); return v; }
        public static short ReadShort(ref FastBufferReader r) { r.ReadValueSafe(out short v); return v; }
        public static int ReadInt(ref FastBufferReader r) { r.ReadValueSafe(out int v); return v; }
        public static ulong ReadULong(ref FastBufferReader r) { r.ReadValueSafe(out ulong v); return v; }
        public static float ReadFloat(ref FastBufferReader r) { r.ReadValueSafe(out float v); return v; }
        public static double ReadDouble(ref FastBufferReader r) { r.ReadValueSafe(out double v); return v; }
        public static Vector3 ReadVector3(ref FastBufferReader r) { r.ReadValueSafe(out Vector3 v); return v; }
        /// <summary>
        /// On read, null is also turned into empty, so callers can rely on getting a non-null
        /// string.
        /// </summary>
        public static string ReadString(ref FastBufferReader r) { r.ReadValueSafe(out string v); return v ?? ""; }

        // ----- structured messages -------------------------------------------

        public static void Write(ref FastBufferWriter w, in TankState s)
        {
            // The field order here is the wire format, and ReadTankState must mirror it exactly.
            // The body is 4 + 2 + 8 + 5×4 + 1 + 1 = 36 bytes, plus the type byte from Begin.
            WriteInt(ref w, s.ActorId);
            WriteUShort(ref w, s.Seq);
            WriteDouble(ref w, s.Time);
            // Only x and z are sent. The height is fixed and is rebuilt on read.
            WriteFloat(ref w, s.Position.x);
            WriteFloat(ref w, s.Position.z);
            WriteFloat(ref w, s.Yaw);
            WriteFloat(ref w, s.Speed);
            WriteFloat(ref w, s.TurnRate);
            // Alive is packed as one full byte holding 1 or 0.
            WriteByte(ref w, (byte)(s.Alive ? 1 : 0));
            WriteByte(ref w, s.Teleport);
        }

        public static TankState ReadTankState(ref FastBufferReader r)
        {
            var s = new TankState();
            s.ActorId = ReadInt(ref r);
            s.Seq = ReadUShort(ref r);
            s.Time = ReadDouble(ref r);
            float x = ReadFloat(ref r), z = ReadFloat(ref r);
            // The y value comes from SceneRefs.TankRootY rather than the wire, so every received
            // tank sits at the same root height.
            s.Position = new Vector3(x, SceneRefs.TankRootY, z);
            s.Yaw = ReadFloat(ref r);
            s.Speed = ReadFloat(ref r);
            s.TurnRate = ReadFloat(ref r);
            // Only the low bit is tested, so any odd byte counts as alive.
            s.Alive = (ReadByte(ref r) & 1) != 0;
            s.Teleport = ReadByte(ref r);
            return s;
        }

        public static void Write(ref FastBufferWriter w, in FireEvent f)
        {
            WriteInt(ref w, f.ShooterId);
            WriteUShort(ref w, f.ShotId);
            // Unlike tank state, the shot origin keeps all three axes.
            WriteVector3(ref w, f.Origin);
            WriteFloat(ref w, f.Yaw);
            WriteFloat(ref w, f.Age);
        }

        /// <summary>
        /// C# evaluates object-initializer assignments in the order they are written, so listing
        /// the fields in write order keeps the reads aligned with the bytes.
        /// </summary>
        public static FireEvent ReadFire(ref FastBufferReader r) => new FireEvent
        {
            ShooterId = ReadInt(ref r),
            ShotId = ReadUShort(ref r),
            Origin = ReadVector3(ref r),
            Yaw = ReadFloat(ref r),
            Age = ReadFloat(ref r),
        };

        public static void Write(ref FastBufferWriter w, in HitReport h)
        {
            WriteInt(ref w, h.VictimId);
            WriteInt(ref w, h.ShooterId);
            WriteUShort(ref w, h.ShotId);
            WriteVector3(ref w, h.Position);
        }

        public static HitReport ReadHit(ref FastBufferReader r) => new HitReport
        {
            VictimId = ReadInt(ref r),
            ShooterId = ReadInt(ref r),
            ShotId = ReadUShort(ref r),
            Position = ReadVector3(ref r),
        };

        public static void Write(ref FastBufferWriter w, in KillEvent k)
        {
            WriteInt(ref w, k.VictimId);
            WriteInt(ref w, k.ShooterId);
            WriteUShort(ref w, k.ShotId);
            WriteVector3(ref w, k.Position);
        }

        public static KillEvent ReadKill(ref FastBufferReader r) => new KillEvent
        {
            VictimId = ReadInt(ref r),
            ShooterId = ReadInt(ref r),
            ShotId = ReadUShort(ref r),
            Position = ReadVector3(ref r),
        };

        public static void Write(ref FastBufferWriter w, in RespawnEvent e)
        {
            WriteInt(ref w, e.ActorId);
            WriteVector3(ref w, e.Position);
            WriteFloat(ref w, e.Yaw);
            WriteFloat(ref w, e.Protection);
            WriteByte(ref w, e.Teleport);
        }

        public static RespawnEvent ReadRespawn(ref FastBufferReader r) => new RespawnEvent
        {
            ActorId = ReadInt(ref r),
            Position = ReadVector3(ref r),
            Yaw = ReadFloat(ref r),
            Protection = ReadFloat(ref r),
            Teleport = ReadByte(ref r),
        };

        public static void Write(ref FastBufferWriter w, in BombDrop d)
        {
            WriteInt(ref w, d.OwnerId);
            WriteUShort(ref w, d.BombId);
            WriteFloat(ref w, d.Position.x);
            WriteFloat(ref w, d.Position.z);
            WriteFloat(ref w, d.Age);
            // The colour is clamped before the cast, so the value fits the palette and the byte.
            WriteByte(ref w, (byte)Palette.Clamp(d.ColorIndex));
        }

        public static BombDrop ReadBombDrop(ref FastBufferReader r)
        {
            var d = new BombDrop();
            d.OwnerId = ReadInt(ref r);
            d.BombId = ReadUShort(ref r);
            float x = ReadFloat(ref r), z = ReadFloat(ref r);
            // As with tanks, the height is not sent. Bombs are placed on SceneRefs.FloorTopY.
            d.Position = new Vector3(x, SceneRefs.FloorTopY, z);
            d.Age = ReadFloat(ref r);
            // The colour is clamped again on read, so an out-of-range byte from the sender still
            // maps to a valid palette entry.
            d.ColorIndex = Palette.Clamp(ReadByte(ref r));
            return d;
        }

        public static void Write(ref FastBufferWriter w, in BombTrigger t)
        {
            WriteInt(ref w, t.OwnerId);
            WriteUShort(ref w, t.BombId);
            WriteInt(ref w, t.TriggererId);
        }

        public static BombTrigger ReadBombTrigger(ref FastBufferReader r) => new BombTrigger
        {
            OwnerId = ReadInt(ref r),
            BombId = ReadUShort(ref r),
            TriggererId = ReadInt(ref r),
        };

        public static void Write(ref FastBufferWriter w, in BombDetonation d)
        {
            WriteInt(ref w, d.OwnerId);
            WriteUShort(ref w, d.BombId);
            WriteFloat(ref w, d.Position.x);
            WriteFloat(ref w, d.Position.z);
            WriteInt(ref w, d.CauseShooterId);
            WriteUShort(ref w, d.CauseShotId);
            WriteBool(ref w, d.Fizzle);
        }

        public static BombDetonation ReadBombDetonation(ref FastBufferReader r)
        {
            var d = new BombDetonation();
            d.OwnerId = ReadInt(ref r);
            d.BombId = ReadUShort(ref r);
            float x = ReadFloat(ref r), z = ReadFloat(ref r);
            // The detonation point is flattened onto the floor height in the same way as a bomb
            // drop.
            d.Position = new Vector3(x, SceneRefs.FloorTopY, z);
            d.CauseShooterId = ReadInt(ref r);
            d.CauseShotId = ReadUShort(ref r);
            d.Fizzle = ReadBool(ref r);
            return d;
        }

        public static void Write(ref FastBufferWriter w, LobbySnapshot s)
        {
            WriteByte(ref w, (byte)s.Phase);
            WriteFloat(ref w, s.PhaseRemaining);
            // ScoreLimit and Bounces travel as single bytes, so only 0 to 255 is carried.
            WriteByte(ref w, (byte)s.ScoreLimit);
            WriteByte(ref w, (byte)s.Bounces);
            // The map index is clamped before sending and again in ReadLobby.
            WriteByte(ref w, (byte)ArenaMaps.Clamp(s.MapIndex));
            WriteInt(ref w, s.WinnerId);
            WriteBool(ref w, s.Practice);
            WriteString(ref w, s.JoinCode);
            // The player count is a single byte that tells ReadLobby how many entries follow.
            WriteByte(ref w, (byte)s.Players.Count);
            foreach (var p in s.Players)
            {
                WriteInt(ref w, p.ActorId);
                WriteULong(ref w, p.ClientId);
                // The four booleans share one byte as bits 1, 2, 4 and 8. For example, a ready,
                // alive host that is not a bot is 2 | 4 | 8 = 14.
                byte flags = (byte)((p.IsBot ? 1 : 0) | (p.IsHost ? 2 : 0) | (p.Ready ? 4 : 0) | (p.Alive ? 8 : 0));
                WriteByte(ref w, flags);
                WriteString(ref w, p.Name);
                WriteByte(ref w, (byte)p.ColorIndex);
                // Kills and Deaths are sent as 16-bit signed values, so the range carried is
                // -32768 to 32767.
                WriteShort(ref w, (short)p.Kills);
                WriteShort(ref w, (short)p.Deaths);
                WriteByte(ref w, (byte)p.BotSkill);
            }
        }

        public static LobbySnapshot ReadLobby(ref FastBufferReader r)
        {
            var s = new LobbySnapshot();
            s.Phase = (MatchPhase)ReadByte(ref r);
            s.PhaseRemaining = ReadFloat(ref r);
            s.ScoreLimit = ReadByte(ref r);
            s.Bounces = ReadByte(ref r);
            s.MapIndex = ArenaMaps.Clamp(ReadByte(ref r));
            s.WinnerId = ReadInt(ref r);
            s.Practice = ReadBool(ref r);
            // The join code is read as-is, while player names below are sanitised.
            s.JoinCode = ReadString(ref r);
            // The loop count comes from the count byte, so n is between 0 and 255.
            int n = ReadByte(ref r);
            for (int i = 0; i < n; i++)
            {
                var p = new PlayerEntry();
                p.ActorId = ReadInt(ref r);
                p.ClientId = ReadULong(ref r);
                byte flags = ReadByte(ref r);
                p.IsBot = (flags & 1) != 0;
                p.IsHost = (flags & 2) != 0;
                p.Ready = (flags & 4) != 0;
                p.Alive = (flags & 8) != 0;
                // Names from the wire go through SanitizeName, so remote input is filtered the
                // same way as local input.
                p.Name = GameSettings.SanitizeName(ReadString(ref r));
                p.ColorIndex = Palette.Clamp(ReadByte(ref r));
                p.Kills = ReadShort(ref r);
                p.Deaths = ReadShort(ref r);
                p.BotSkill = ReadByte(ref r);
                s.Players.Add(p);
            }
            return s;
        }

        // The join blob: protocol version + name + colour.
        public static byte[] BuildConnectPayload(string name, int color)
        {
            // The writer starts at 64 bytes and may grow to 1024 bytes, which bounds the name
            // length that can be encoded.
            var w = new FastBufferWriter(64, Allocator.Temp, 1024);
            try
            {
                // The leading int is the version that TryReadConnectPayload returns first. A
                // receiver can compare it against its own value.
                WriteInt(ref w, 7);
                WriteString(ref w, GameSettings.SanitizeName(name));
                WriteByte(ref w, (byte)Palette.Clamp(color));
                // ToArray returns a managed byte array, so the result outlives the Dispose in the
                // finally block.
                return w.ToArray();
            }
            finally
            {
                w.Dispose();
            }
        }

        public static bool TryReadConnectPayload(byte[] payload, out int version, out string name, out int color)
        {
            // The outs are set up front so every return path has defined values. If a later read
            // fails, the fields already read keep what was read.
            version = -1; name = ""; color = 0;
            // Five bytes is the 4-byte version plus at least one more byte. Anything shorter is
            // rejected without trying to read.
            if (payload == null || payload.Length < 5) return false;
            var r = new FastBufferReader(payload, Allocator.Temp);
            try
            {
                version = ReadInt(ref r);
                name = GameSettings.SanitizeName(ReadString(ref r));
                color = Palette.Clamp(ReadByte(ref r));
                return true;
            }
            catch (Exception) { return false; }
            finally
            {
                // The reader is disposed on both the success and the failure path.
                r.Dispose();
            }
        }
    }
}
