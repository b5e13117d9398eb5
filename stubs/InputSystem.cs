// Stand-in for the Unity Input System: input actions bound to one control path, and
// InputSystem.Press, with which the host presses a control for the next frame.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Button }

    public static class InputSystem
    {
        private static readonly HashSet<string> Pressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Holds the control, e.g. "&lt;Mouse&gt;/middleButton", down for the next frame.</summary>
        public static void Press(string controlPath) => Pressed.Add(controlPath);

        internal static bool WasPressed(string controlPath) => Pressed.Contains(controlPath);
        internal static void EndFrame() => Pressed.Clear();
    }

    public class InputAction : IDisposable
    {
        private readonly string _binding;
        private bool _enabled;

        public InputAction(string name, InputActionType type, string binding) => _binding = binding;

        public void Enable()
        {
            if (!Regex.IsMatch(_binding ?? "", @"^<\w+>/\w+$"))
                throw new ArgumentException($"'{_binding}' is not a control path of the form <Device>/control");
            _enabled = true;
        }

        public void Disable() => _enabled = false;
        public void Dispose() => _enabled = false;
        public bool WasPressedThisFrame() => _enabled && InputSystem.WasPressed(_binding);
    }
}
