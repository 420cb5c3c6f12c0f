/*
 * Keeps the keys currently held by macro Down lines, in press order, and rebuilds the whole held
 * set as BUTTON_DOWN function configs each time the driver is updated.
 */
using MappDriver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MacroInputProcess
{
    internal class MacroKeyStack
    {
        private List<FullFunctionDefinition.MappFunc> stack;
        public MacroKeyStack()
        {
            stack = new List<FullFunctionDefinition.MappFunc>();
        }

        public MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG[] ToArray()
        {
            List<MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG> result = new List<MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG>();

            if (this.stack.Count < 1)
            {
                return result.ToArray();
            }

            foreach (var key in this.stack)
            {
                result.Add(MacroExecutor.CreateSingleConfig(key, FullFunctionDefinition.MappOperation.BUTTON_DOWN));
            }

            return result.ToArray();
        }

        public void StoreKey(Macro config)
        {
            // Command types other than Up and Down leave the list unchanged.
            switch (config.type)
            {
                case MacroCommandType.Up:
                    {
                        var target = KeyTypeConverter.SearchMappFunc(config.value);
                        // Remove drops only the first equal entry and ignores a key that is not
                        // held, so pressing "Down KB_A" twice needs two "Up KB_A" lines before A
                        // leaves the list.
                        this.stack.Remove(target);
                    }
                    break;

                case MacroCommandType.Down:
                    {
                        this.stack.Add(KeyTypeConverter.SearchMappFunc(config.value));
                    }
                    break;
            }
        }

        public void Reset()
        {
            this.stack.Clear();
        }
    }
}
