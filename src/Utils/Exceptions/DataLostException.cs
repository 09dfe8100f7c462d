/*
 * Exception whose Message appends its three flags without separators: base message "x" with ExtEE
 * and CS set reads "xEXTCS".
 */
namespace NormeLix.Utils.Exceptions;

public class DataLostException : Exception
{
    public bool ExtEE { get; set; }
    public bool IntEE { get; set; }
    public bool CS { get; set; }
    public override string Message => base.Message + (ExtEE ? "EXT" : "") + (IntEE ? "INT" : "") + (CS ? "CS" : "");
    public DataLostException(string msg, bool extEE, bool intEE, bool cs) : base(msg)
    {
        this.ExtEE = extEE;
        this.IntEE = intEE;
        this.CS = cs;
    }
}
