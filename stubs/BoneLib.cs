// Plain stand-in for BoneLib (its hooks, Player and BoneMenu), so that the mod's code runs here.
// The game stand-in raises the hooks; a Press on a menu element is a stand-in-only call.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action<Gun> OnPostFireGun;
        public static event Action OnLevelUnloaded;
        public static event Action OnMarrowGameStarted;

        internal static void PostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);

        internal static void LevelUnloaded() => OnLevelUnloaded?.Invoke();

        internal static void MarrowGameStarted() => OnMarrowGameStarted?.Invoke();
    }

    public static class Player
    {
        public static RigManager RigManager => UnityEngine.Object.FindObjectsOfType<RigManager>().FirstOrDefault();

        public static Hand LeftHand => HandOf(RigManager, true);

        public static Hand RightHand => HandOf(RigManager, false);

        public static bool HandsExist => LeftHand != null && RightHand != null;

        // The rig is looked up once per call, not once per check.
        private static Hand HandOf(RigManager rig, bool left) => rig == null ? null : left ? rig.leftHand : rig.rightHand;

        // The T on what the hand holds, else null.
        public static T GetComponentInHand<T>(Hand hand) where T : Component
        {
            return hand == null || hand.attachedObject == null ? null : hand.attachedObject.GetComponent<T>();
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        // The color only tints the control in the game's menu.
        protected Element(string name, Color color) => Name = name;

        public string Name { get; }
    }

    public class Page : Element
    {
        internal Page(string name, Color color) : base(name, color)
        {
        }

        // Null until the game has started.
        public static Page Root { get; internal set; }

        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, startValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment,
            float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public bool Value { get; private set; }

        /// <summary>Stand-in-only: a press on the toggle.</summary>
        public void Press()
        {
            Value = !Value;
            callback?.Invoke(Value);
        }

        public override string ToString() => Name + " = " + Value;
    }

    public class FloatElement : Element
    {
        private readonly float increment, minValue, maxValue;
        private readonly Action<float> callback;

        internal FloatElement(string name, Color color, float value, float increment, float minValue,
            float maxValue, Action<float> callback) : base(name, color)
        {
            Value = value;
            this.increment = increment;
            this.minValue = minValue;
            this.maxValue = maxValue;
            this.callback = callback;
        }

        public float Value { get; private set; }

        /// <summary>Stand-in-only: a press on the up or down arrow, a step held within the bounds.</summary>
        public void Press(bool up)
        {
            Value = Math.Clamp(Value + (up ? increment : -increment), minValue, maxValue);
            callback?.Invoke(Value);
        }

        public override string ToString() => Name + " = " + Value;
    }
}
