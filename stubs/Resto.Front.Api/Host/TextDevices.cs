// Stand-in for the host application's log, receipt printer and dialogs, not the host itself:
// they write to and read from text, the console in the example host and strings in the tests.
using System;
using System.IO;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public sealed class TextLog : ILog
    {
        private readonly TextWriter output;

        public TextLog(TextWriter output)
        {
            this.output = output;
        }

        public void Info(string message) => output.WriteLine("INFO  " + message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void Warn(string message) => output.WriteLine("WARN  " + message);
        public void Error(string message) => output.WriteLine("ERROR " + message);
        public void Error(string message, Exception exception) => Error(message + " " + exception);
    }

    /// <summary>
    /// Prints a slip's document as text: a "left" element as its line, a "line" as a separator and
    /// a "pagecut" as a cut mark.
    /// </summary>
    public sealed class TextReceiptPrinter : IReceiptPrinter
    {
        public const string Separator = "--------------------------------";
        public const string CutMark = "- - - - - - - - cut - - - - - - -";

        private readonly TextWriter output;

        public TextReceiptPrinter(TextWriter output)
        {
            this.output = output;
        }

        public void Print(ReceiptSlip slip)
        {
            output.WriteLine("[slip]");
            foreach (var element in slip.Doc.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "line":
                        output.WriteLine(Separator);
                        break;
                    case "pagecut":
                        output.WriteLine(CutMark);
                        break;
                    default:
                        output.WriteLine(element.Value);
                        break;
                }
            }
            output.WriteLine("[end of slip]");
        }
    }

    /// <summary>
    /// Asks for a number with the dialog's title and reads it as a line; an empty or unreadable
    /// answer cancels the dialog.
    /// </summary>
    public sealed class TextViewManager : IViewManager
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public TextViewManager(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            output.Write(title + ": ");
            return long.TryParse(input.ReadLine(), out var number) ? new NumberInputDialogResult { Number = number } : null;
        }
    }
}
