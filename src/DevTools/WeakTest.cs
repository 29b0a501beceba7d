/*
 * A cheat console command checks for a local player, a network instance and a test world, then
 * starts the WeakTest.Run coroutine on the plugin. SettlerPin keeps its object at At by rewriting
 * both the transform and the rigidbody position in physics and frame updates.
 */
using Jotunn.Entities;
using VikingColonies.Construction;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Console command (test worlds only) that starts the enemy-scale test around
    /// the local player.
    /// </summary>
    internal sealed class WeakTestCommand : ConsoleCommand
    {
        public override string Name => "vc_weaktest";

        public override string Help =>
            "VikingColonies (test worlds): a colony here with a Lumberjack's Hut and a Watchtower; "
            + "Necks, a Troll and a Greyling set on its settlers: they fight weak ones off, run when "
            + "hurt or from strong ones, heal, and the guard drives a weak one out of the colony. "
            + "Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player me = Player.m_localPlayer;
            // ZNet.instance is checked before GetWorldName, so the world name is only read when a
            // network instance exists.
            if (me == null || ZNet.instance == null
                || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_weaktest: test worlds only");
                return;
            }
            // The coroutine runs on Plugin.Instance, so it keeps going after Run returns, for as
            // long as the plugin's object lives.
            Plugin.Instance.StartCoroutine(WeakTest.Run(me));
        }
    }

    /// <summary>
    /// Holds its object still at a fixed position, every physics step and frame.
    /// </summary>
    internal sealed class SettlerPin : MonoBehaviour
    {
        internal string Name;
        internal Vector3 At;

        /// <summary>
        /// The body is cached once in Awake and may be null. In that case Hold sets only the
        /// transform.
        /// </summary>
        private Rigidbody _body;

        private void Awake() => _body = GetComponent<Rigidbody>();

        /// <summary>
        /// FixedUpdate undoes physics-step movement, and LateUpdate runs after every Update, so the
        /// object sits at At both after physics and before rendering.
        /// </summary>
        private void FixedUpdate() => Hold();

        private void LateUpdate() => Hold();

        private void Hold()
        {
            transform.position = At;
            if (_body == null) return;
            _body.position = At;
            // Zeroing the velocity stops the next physics step from carrying a non-kinematic body
            // off At. Kinematic bodies are left alone.
            if (!_body.isKinematic) _body.linearVelocity = Vector3.zero;
        }
    }
}
