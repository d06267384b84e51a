namespace SolviDor.DataStructures 
{
    /// <summary>
    /// Wraps one ulong. Keys are used as shift counts, and C# masks a ulong shift count to its low
    /// six bits, so key 64 addresses bit 0 and key -1 addresses bit 63.
    /// </summary>
    public sealed class BitVector
    {
        /*  Bit addresses     interpretation as an unsigned integer 
           63           0     63           0 
           10000.......01  <=> 9.223.372.036.854.775.809
        */

        public ulong Data;

        /// <summary> 
        /// Initializes a new instance of the DataStructures.BitVector class, containing all 64 bits
        /// with value = 0. 
        /// </summary> 
        public BitVector() 
        {
            Data = 0;
        } 

        /// <summary> 
        /// Initializes a new instance of the DataStructures.BitVector class, containing all 64 bits 
        /// copied from a ulong. 
        /// </summary> 
        /// <param name="val">Value that should be copied.</param>
        public BitVector(ulong val) 
        {
            Data = val;
        }
        
        /// <summary>
        /// Sets or gets a specific bit with a given bit address.
        /// </summary>
        /// <param name="key">The specific bit's bit address. (<see cref="DataStructures.BitVector">bit addresses</see>)</param>
        /// <returns>The bit on the given address.</returns>
        public bool this[int key]
        {
            get
            {
                // The (ulong) cast keeps the shift 64 bits wide. A plain 1 << key would be an int
                // shift and could never reach bits 32 to 63.
                return (Data & ((ulong)1 << key)) != (ulong)0;
            }
            set
            {
                if (value)
                {
                    Data = Data | ((ulong)1 << key);
                }
                else
                {
                    // For key 3 the mask ~(1 << 3) is all ones except bit 3, so only that bit is
                    // cleared.
                    Data = Data & ~((ulong)1 << key);
                }
            }
        }

        /// <summary> 
        /// Sets a given bit to the value true (1). 
        /// </summary> 
        /// <param name="key">The specific bit's bit address. (<see cref="DataStructures.BitVector">bit addresses</see>)</param>
        public void Set(int key) 
        {
            // Setting an already set bit leaves Data unchanged.
            Data = Data | ((ulong)1 << key);
        }

        
        /// <summary> 
        /// Sets a given bit to the value false (0). 
        /// </summary> 
        /// <param name="key">The specific bit's bit address. (<see cref="DataStructures.BitVector">bit addresses</see>)</param>
        public void Clear(int key) 
        {
            Data = Data & ~((ulong)1 << key);
        }

        /// <summary> 
        /// Gets a bit with a given bit address. 
        /// </summary> 
        /// <param name="key">The specific bit's bit address. (<see cref="DataStructures.BitVector">bit addresses</see>)</param>
        /// <returns>The bit on the given address.</returns> 
        public bool IsSet(int key) 
        {
            return (Data & ((ulong)1 << key)) != (ulong)0; 
        }

        /// <summary> 
        /// Clears all bits, so that they're all false. 
        /// </summary> 
        public void Reset() 
        {
            Data = 0; 
        } 
    }
}
