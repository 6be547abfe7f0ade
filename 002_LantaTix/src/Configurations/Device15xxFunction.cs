/*
 * Lists the function codes a 15xx device offers: one table for 1571 and 1521, and one for 1521LED.
 * It looks functions up by code or by position for a given tag, and every lookup throws
 * NotSupportedException for an unknown tag.
 */
using System.Collections.Generic;
using System.Linq;

namespace LantaTix.Configurations {
    public class Device15xxFunction {
        public readonly int Code;
        public readonly string Tag;

        private static Device15xxFunction[] functions1571 = {
            new Device15xxFunction(0, "LEDRC1"),
            new Device15xxFunction(1, "LEDRC2"),
            new Device15xxFunction(2, "LED3"),
            new Device15xxFunction(3, "LED4"),
            new Device15xxFunction(4, "CFL1"),
            new Device15xxFunction(5, "CFL2"),
            new Device15xxFunction(6, "L"),
            new Device15xxFunction(7, "AUTO")
        };

        private static Device15xxFunction[] functions1521led = {
            new Device15xxFunction(0, "LOW"),
            new Device15xxFunction(1, "MED"),
            new Device15xxFunction(2, "HIGH")
        };
        
        private static readonly Device15xxFunction[] functions = functions1571.Concat(functions1521led).ToArray();

        public Device15xxFunction(int code, string tag) {
            Code = code;
            Tag = tag;
        }
        
        /// <summary>
        /// Returns null when no entry has the code. Codes are unique within each table, so
        /// SingleOrDefault does not throw.
        /// </summary>
        public static Device15xxFunction GetByCode(string tag, int code) {
            switch (tag) {
            case "1571":
            case "1521":
                return functions1571.SingleOrDefault(x => x.Code == code);
            case "1521LED":
                return functions1521led.SingleOrDefault(x => x.Code == code);
            default:
                throw new System.NotSupportedException("unknown tag: " + tag);
            }
        }

        /// <summary>
        /// Returns the shared static arrays themselves, so a write through the list changes them
        /// for every caller.
        /// </summary>
        public static IList<Device15xxFunction> ByPosition(string tag, int channel = 1) {
            switch (tag) {
            case "1571":
            case "1521":
                return functions1571;
            case "1521LED":
                return functions1521led;
            default:
                throw new System.NotSupportedException("unknown tag: " + tag);
            }
        }

        /// <summary>
        /// IndexOf compares references because this class does not override Equals, so the function
        /// must be an instance from these tables. Any other instance gives 0, the first position.
        /// </summary>
        public static int GetPosition(Device15xxFunction function, string tag, int channel = 1) {
            int position = ByPosition(tag, channel).IndexOf(function);
            return position < 0 ? 0 : position;
        }
    }
}
