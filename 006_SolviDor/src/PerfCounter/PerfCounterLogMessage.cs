/*
 * Declares a callback type that receives one log message string.
 */
namespace SolviDor.PerfCounter;

public delegate void DelegateLogFunction(string msg);
