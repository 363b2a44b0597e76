// Stand-in for BoneLib: the player references and the BoneMenu pages and controls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Il2CppSLZ.Marrow.RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Il2CppSLZ.VRMK.Avatar Avatar { get; set; }
        public static Il2CppSLZ.Marrow.Hand LeftHand { get; set; }
        public static Il2CppSLZ.Marrow.Hand RightHand { get; set; }
        public static Il2CppSLZ.Marrow.BaseController LeftController { get; set; }
        public static Il2CppSLZ.Marrow.BaseController RightController { get; set; }
        public static bool HandsExist => LeftHand != null && RightHand != null;
        public static bool ControllersExist => LeftController != null && RightController != null;
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public Page(string name, Color color) { Name = name; Color = color; }
        public static Page Root { get; set; }
        public string Name { get; set; }
        public Color Color { get; set; }
        public List<Element> Elements { get; } = new();
        public List<Page> Pages { get; } = new();

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            Pages.Add(page);
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float min, float max, Action<float> callback) => Add(new FloatElement(name, color, startValue, increment, min, max, callback));
        public IntElement CreateInt(string name, Color color, int startValue, int increment, int min, int max, Action<int> callback) => Add(new IntElement(name, color, startValue, increment, min, max, callback));

        public Page FindPage(string name) => Pages.Find(p => p.Name == name);
        public Element Find(string name) => Elements.Find(e => e.ElementName == name);

        T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
    }

    public class FunctionElement : Element
    {
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { Callback = callback; }
        public Action Callback { get; set; }
        public void Invoke() => Callback?.Invoke();
    }

    // A control holding a value; Set does what a player's press does: the value within its bounds, then the callback.
    public class ValueElement<T> : Element where T : IComparable<T>
    {
        public ValueElement(string name, Color color, T value, T min, T max, Action<T> callback) : base(name, color)
        {
            Value = value; MinValue = min; MaxValue = max; Callback = callback;
        }
        public T Value { get; set; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public Action<T> Callback { get; }
        public void Set(T value)
        {
            Value = value.CompareTo(MinValue) < 0 ? MinValue : value.CompareTo(MaxValue) > 0 ? MaxValue : value;
            Callback?.Invoke(Value);
        }
    }

    public class BoolElement(string name, Color color, bool value, Action<bool> callback) : ValueElement<bool>(name, color, value, false, true, callback);
    public class FloatElement : ValueElement<float>
    {
        /// <summary>
        /// The increment is accepted but not kept, so this control has no step size, whereas
        /// BoneLib's float and int elements keep it as the amount each press changes the value; the
        /// int element below drops it the same way.
        /// </summary>
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color, value, min, max, callback) { }
    }
    public class IntElement : ValueElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color, value, min, max, callback) { }
    }
}
