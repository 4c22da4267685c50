/*
 * Maps a parameter number to an archive-specific number through a fixed table, and passes numbers
 * not in the table through unchanged.
 */
using DeviceWork;
using Logging;
using SerialTepl;

namespace LogicaWork
{
    public class ParameterMapping
    {
        private int[][] parameterMap = new int[][] { 
			new int[]{150,260,261,263},
			new int[]{154,205,206,207},
			new int[]{156,200,201,202},
			new int[]{160,210,211,212},
			new int[]{163,220,221,222},
			new int[]{161,215,216,217},
			new int[]{234,234,235,236},
			new int[]{360,400,401,402},
			new int[]{361,405,406,407},
			new int[]{180,238,239,240},
			new int[]{181,242,243,244},
			new int[]{171,195,196,197},
			};

        /// <summary>
        /// The first row whose key matches wins; archiveType indexes that row directly, so 0
        /// returns the key itself and values outside 0 to 3 throw IndexOutOfRangeException.
        /// </summary>
        public int GetParameterNumber(int parameter, int archiveType)
        {
            foreach (int[] pair in parameterMap)
                if (pair[0] == parameter)
                    return pair[archiveType];

            return parameter;
        }
    }
}
