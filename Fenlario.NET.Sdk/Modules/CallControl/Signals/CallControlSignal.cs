/*
 * Holds a call-control signal built from a HID input report. The usage id becomes Type, or
 * UnknownSignal when the enum lacks it, and the HID value type maps onto ValueChangeType by name.
 */
using System;
using Fenlario.NET.Sdk.Comm;

namespace Fenlario.NET.Sdk.Modules.CallControl.Signals
{
    internal class CallControlSignal : ICallControlSignal
    {
        /// <summary>
        /// Keeps the raw id so ToString can show it when Type is UnknownSignal.
        /// </summary>
        private readonly int signalType;

        public SignalType Type { get; }
        public bool Value { get; }
        public ValueChangeType ValueChangeType { get; }

        public CallControlSignal(int signalType, bool value, HidValueType hidValueType)
        {
            this.signalType = signalType;
            Value = value;
            ValueChangeType = ConvertHidValueType(hidValueType);
            Type = Enum.IsDefined(typeof(SignalType), signalType) ? (SignalType) signalType : SignalType.UnknownSignal;
        }


        private static ValueChangeType ConvertHidValueType(HidValueType hidValueType)
        {
            // Matches names ignoring case. With no match, the result is default(ValueChangeType),
            // because the return value is ignored.
            Enum.TryParse(hidValueType.ToString(), true, out ValueChangeType valueChangeType);
            return valueChangeType;
        }


        public override string ToString()
        {
            var typeStr = Type == SignalType.UnknownSignal ? $"Unknown signal: type: {signalType}" : $"Signal: type: {Type}";
            return $"{typeStr}, value: {Value}, valueChangeType: {ValueChangeType}";
        }
    }
}
