/*
 * Checks the terminal frame in both directions. Frames built by Message are turned into bytes and
 * compared with expected text. Frames written as text by Reply are read back through
 * Message.FromBytes to check the header, the fields, a repeated tag and the Success rule. Both
 * directions go through ISO-8859-2, so expected frames can be written as strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Resto.Front.Api.GlobalPayEU.GlobalPay.Models;
using Xunit;

namespace Resto.Front.Api.GlobalPayEU.Tests
{
    /// <summary>
    /// The terminal's frame as the plug-in writes and reads it, and the meaning of its result code.
    /// </summary>
    public class FrameTests : PluginHost
    {
        private static readonly DateTime Time = new DateTime(2026, 12, 13, 17, 5, 9);
        private static readonly Encoding Latin2 = Encoding.GetEncoding("ISO-8859-2");

        private static Message Reply(string fields)
        {
            // The frame is wrapped in STX and ETX around a fixed header that carries terminal id
            // GP000001 and the same time digits that Time produces; the length and checksum slots
            // are left as zeros.
            return Message.FromBytes(Latin2.GetBytes("\u0002B001GP000001261213170509000000000000" + fields + "\u0003"));
        }

        [Fact]
        public void GetBytesWritesTheHeaderTheBodyLengthInHexAndTheBodysCrc()
        {
            var message = new Message(Time, new Dictionary<char, string> { { 'T', "17" }, { 'X', "ECR-01" } });

            // The body length is the character count in hex: FS T 1 7 is 4 characters and FS X E C
            // R - 0 1 is 8, giving 12, written 000C.
            Assert.Equal("\u0002B001        261213170509" + "0000" + "000C" + "1A45" + "\u001cT17\u001cXECR-01\u0003", Latin2.GetString(message.GetBytes()));
        }

        [Fact]
        public void AnEmptyBodyHasLengthZeroAndTheFixedChecksum()
        {
            var message = new Message(Time, null);
            // With a null dictionary the constructor can still add the X identification field, as
            // the next test shows, so the fields are cleared to get a truly empty body.
            message.Body.Fields.Clear();

            Assert.Equal("\u0002B001        261213170509" + "0000" + "0000" + "A5A5" + "\u0003", Latin2.GetString(message.GetBytes()));
        }

        [Fact]
        public void TheIdentificationFieldIsAddedOnlyWhenMissing()
        {
            Assert.Equal($"<GS><GS>Talrodex<GS>{GlobalPayPlugin.EcrVersion}<GS>13.14", new Message(Time, new Dictionary<char, string> { { 'T', "00" } }).Body.Fields['X']);
            Assert.Equal("ID", new Message(Time, new Dictionary<char, string> { { 'X', "ID" } }).Body.Fields['X']);
        }

        [Fact]
        public void FromBytesReadsTheTerminalIdAndFieldsKeepsARepeatedTagsFirstValueAndUndoesEscapes()
        {
            // R appears twice; only the first value, 000, is kept, and the second is logged. The
            // slip text with line breaks, quotes, a backslash and a placeholder must come back
            // exactly as sent.
            var message = Reply("\u001cT00\u001cR000\u001cR050\u001ctLine one\r\nLine \"two\" C:\\slip\r\n${SEPAR}");

            Assert.Equal("GP000001", message.Header.TerminalId);
            Assert.Equal("00", message.Transaction);
            Assert.Equal("000", message.ErrorCode);
            Assert.Equal("Line one\r\nLine \"two\" C:\\slip\r\n${SEPAR}", message.Body.Fields['t']);
            Assert.Contains("Key R had added", Log.ToString());
        }

        [Fact]
        public void SuccessIsACodeOfTenOrLessOrNoCodeAndErrorTextsComeFromTheDictionary()
        {
            Assert.True(Reply("\u001cR010").Success);
            Assert.True(Reply("\u001cT00").Success);
            Assert.False(Reply("\u001cR050").Success);
            // A non-numeric code counts as a failure, just like a code above 010.
            Assert.False(Reply("\u001cRxyz").Success);
            Assert.Equal("General processing error", ErrorsDictionary.GetErrorMessageByCode("050"));
            // The lookup needs the exact three-digit code, so 50 does not match 050.
            Assert.Equal("Unknown error", ErrorsDictionary.GetErrorMessageByCode("50"));
        }
    }
}
