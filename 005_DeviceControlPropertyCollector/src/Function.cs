/*
 * Describes what one button or gesture does: a SettingFunctionNumber, the button type used to tune
 * it, input keys and pointer speeds. Each instance gets a fresh Guid to tell apart functions with
 * equal content. JsonIgnore keeps that Guid out of serialization, so the content hashes of
 * FunctionSettingItem stay equal for equal content.
 */
using ReferenceSource;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// Function setting assigned to the button class
    /// </summary>
    public class Function
    {
        /// <summary>
        /// ファンクション設定割り当て番号
        /// </summary>
        public SettingFunctionNumber Number { get; }
        /// <summary>
        /// ファンクション設定による個別関数の最適値決定に使用するボタン種別
        /// </summary>
        public ButtonType ButtonType { get; init; }
        /// <summary>
        /// 入力キー
        /// </summary>
        public string[] InputKey { get; init; } = [];
        /// <summary>
        /// Pointer hold (move) speed
        /// </summary>
        public double PointerHold { get; init; }
        /// <summary>
        /// Pointer switch (1-click) speed
        /// </summary>
        public int PointerSwitch { get; init; }
        /// <summary>
        /// The guid to distinguish from the same type of function
        /// </summary>
        [JsonIgnore]
        public Guid Guid { get; } = Guid.NewGuid();

        public Function(SettingFunctionNumber functionNumber, ButtonType buttonType)
        {
            Number = functionNumber;
            ButtonType = buttonType;
        }

        /// <summary>
        /// Takes a raw number and throws InvalidEnumArgumentException when it is not a defined
        /// SettingFunctionNumber, so this path never puts an undefined value in Number.
        /// </summary>
        public Function(int functionNumber, ButtonType buttonType)
        {
            if (Enum.IsDefined(typeof(SettingFunctionNumber),functionNumber) == false)
            {
                throw new InvalidEnumArgumentException("Invalid number loaded.");
            }
            Number = (SettingFunctionNumber)functionNumber;
            ButtonType = buttonType;
        }
    }
}
