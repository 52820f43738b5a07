namespace QuadeTec
{
    /// <summary>
    /// Určuje typ okna logu.
    /// </summary>
    public enum LogMessageType { 
        /// <summary>
        /// Timeout, nezobrazí se nic.
        /// </summary>
        None, 
        /// <summary>
        /// Modální okno s tlačítkem ano/ne
        /// </summary>
        Dialog, 
        /// <summary>
        /// Upozornění, které samo po 4s zmizí.
        /// </summary>
        Toast 
    }
}
