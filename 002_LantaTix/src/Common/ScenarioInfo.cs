/*
 * Plain holder grouping a scenario with its device button and virtual button and the key stored
 * for each. There is no constructor, so every property starts null until the building code sets
 * it.
 */
namespace LantaTix.Common
{
    public class ScenarioInfo
    {
        #region Properties - Scenario

        /// <summary>
        /// Scenario
        /// </summary>
        public Scenario Scenario { get; set; }

        #endregion

        #region Properties - Button

        /// <summary>
        /// Button
        /// </summary>
        public DeviceButton Button { get; set; }

        #endregion

        #region Properties - ButtonKey

        /// <summary>
        /// ButtonKey
        /// </summary>
        public Key ButtonKey { get; set; }

        #endregion

        #region Properties - VirtualButton

        /// <summary>
        /// VirtualButton
        /// </summary>
        public VirtualButton VirtualButton { get; set; }

        #endregion

        #region Properties - VirtualButtonKey

        /// <summary>
        /// VirtualButtonKey
        /// </summary>
        public Key VirtualButtonKey { get; set; }

        #endregion
	}
}
