// Stand-in for BepInEx's config entries, acceptable values and their text forms (BepInEx is not
// available here).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile file;

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            file = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigText.ToText(BoxedValue, SettingType);

        /// <summary>Parses the text and sets the value through the normal setter; throws if the text does not parse.</summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigText.FromText(value, SettingType);

        protected void OnChanged() => file.OnEntryChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        /// <summary>Fires after Value changed (not for setting the same value again).</summary>
        public event EventHandler SettingChanged;

        /// <summary>A value outside the acceptable values is clamped; a change fires SettingChanged and saves if SaveOnConfigSet.</summary>
        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                // Compared by text form, the form the file holds, so shortcuts and colours compare by content.
                bool changed = ConfigText.ToText(clamped, typeof(T)) != ConfigText.ToText(this.value, typeof(T));
                this.value = clamped;
                if (!changed) return;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts a minimum that is not below the maximum; BepInEx throws an
        /// ArgumentException for that.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "Acceptable value range: From " + ConfigText.ToText(MinValue, typeof(T))
            + " to " + ConfigText.ToText(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// This stub accepts an empty list; BepInEx throws for an empty list, and an empty list
        /// here makes Clamp fail on index 0.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        /// <summary>A value not in the list becomes the first listed value.</summary>
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "Acceptable values: "
            + string.Join(", ", AcceptableValues.Select(v => ConfigText.ToText(v, typeof(T))));
    }

    /// <summary>Text forms of setting values as written in the .cfg file.</summary>
    internal static class ConfigText
    {
        public static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(Color))
            {
                var c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color)) return ParseColor(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Hex(float channel) => ((int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f)).ToString("X2");

        // RRGGBB or RRGGBBAA, with or without a leading '#'.
        private static Color ParseColor(string text)
        {
            string hex = text.TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException("'" + text + "' is not a colour (RRGGBBAA).");
            float Channel(int i) => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
            return new Color(Channel(0), Channel(1), Channel(2), hex.Length == 8 ? Channel(3) : 1f);
        }
    }
}
