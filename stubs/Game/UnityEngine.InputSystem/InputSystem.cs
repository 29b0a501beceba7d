// Stand-in for UnityEngine.InputSystem.InputSystem: the devices in use and the queue of their state events, taken in at the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private struct Queued
        {
            public InputDevice device;
            public object state;
            public int frame;
        }

        private static readonly List<InputDevice> s_devices = new List<InputDevice>();

        private static readonly List<Queued> s_queue = new List<Queued>();

        private static bool s_started;

        /// <summary>The machine's keyboard and mouse are there from the start.</summary>
        internal static void EnsureStarted()
        {
            if (s_started) return;
            s_started = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static IReadOnlyList<InputDevice> devices
        {
            get
            {
                EnsureStarted();
                return s_devices;
            }
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            EnsureStarted();
            var device = new TDevice();
            if (!string.IsNullOrEmpty(name)) device.name = name;
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            EnsureStarted();
            if (device == null || device.added) return;
            device.added = true;
            s_devices.Add(device);
            (device as Gamepad)?.Added();
            device.MakeCurrent();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            device.added = false;
            s_devices.Remove(device);
            s_queue.RemoveAll(q => q.device == device);
            device.OnRemoved();
        }

        public static InputDevice GetDevice(string nameOrLayout)
        {
            foreach (var device in devices)
                if (string.Equals(device.name, nameOrLayout, System.StringComparison.OrdinalIgnoreCase)) return device;
            return null;
        }

        /// <summary>
        /// Queues a whole state for the device; like the engine's, the queue is taken in at the
        /// next frame's update, so the frame's readers see the change there.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            if (device == null || !device.added) return;
            s_queue.Add(new Queued { device = device, state = state, frame = Time.frameCount });
        }

        /// <summary>Takes in every event queued before this frame.</summary>
        public static void Update()
        {
            ProcessQueued();
        }

        internal static void ProcessQueued()
        {
            if (s_queue.Count == 0) return;
            int now = Time.frameCount;
            int taken = 0;
            while (taken < s_queue.Count && s_queue[taken].frame < now) taken++;
            if (taken == 0) return;
            var due = s_queue.GetRange(0, taken);
            s_queue.RemoveRange(0, taken);
            foreach (var queued in due)
                if (queued.device.added) queued.device.ApplyState(queued.state, now);
        }
    }
}
