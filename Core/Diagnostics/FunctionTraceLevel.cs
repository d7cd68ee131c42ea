namespace JalvaRa.Diagnostics
{
    /// <summary>
    /// Trace levels. The number is the digit that ends the trace category ("Trace3"), which
    /// FileTraceListener compares with its maximum level; names that share a number are spellings
    /// of the same level.
    /// </summary>
    public enum FunctionTraceLevel
    {
        Off = 0,

        Error = 1,
        error = Error,
        Highest = Error,
        FunctionTraceVeryNotable = Error,

        Warning = 2,
        High = Warning,
        Audit = Warning,

        General = 3,
        Normal = General,
        Info = General,
        info = General,
        Information = General,
        Medium = General,
        Special = General,
        session = General,
        operation = General,

        Entry = 4,
        FunctionTraceFunctionEnterExit = Entry,
        Trace = Entry,

        Verbose = 5,
        Detailed = Verbose,

        Debug = 6,
        Diagnostic = Debug,

        Data = 7,
        Debug2 = Data,

        VV3 = 8,
        Memory_Management = VV3,

        Spin = 9,
        Everything = Spin
    }
}
