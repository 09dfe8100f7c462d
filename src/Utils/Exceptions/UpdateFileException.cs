/*
 * Exception carrying a display text, a reason and an optional file name; Message stays the default
 * text because nothing is passed to base.
 */
namespace NormeLix.Utils.Exceptions
{
    public class UpdateFileException : Exception
    {
        public string? FileName { get; set; }
        public string Reason { get; set; }
        public string LangMessage { get; set; }
        public UpdateFileException(string langMsg, string reason, string? file = null)
        {
            LangMessage = langMsg;
            Reason = reason;
            FileName = file;
        }
    }
}
