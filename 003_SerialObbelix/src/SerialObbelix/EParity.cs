/*
 * Serial port parity modes; the last three names are aliases.
 */
namespace SerialObbelix
{
    /// <summary>
    /// Чётность последовательного порта.
    /// </summary>
    public enum EParity
    {
        None,
        Odd,
        Even,
        Mark,
        Space,
        /// <summary>
        /// Each alias equals its target, so Parity_none == None is true.
        /// </summary>
        Parity_none = None,
        Parity_odd = Odd,
        Parity_even = Even
    }
}
