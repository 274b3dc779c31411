/*
 * Exercises MSTranslateService's static API end to end. MSTLogon turns CLIENT_ID and CLIENT_SECRET
 * into an authorization header, and that header is then passed as the token to MSTTranslate and
 * MSTGenerateSpeechFile. Every call reports its outcome through a ref string, "<okay/>" on success
 * or an "<err>…</err>" element on failure, rather than by throwing. Speech output is checked as
 * MP3 by reading it frame by frame.
 */
using System.IO;
using cyvavo;
using NAudio.Wave;
using Xunit;

namespace Backend.Tests
{
    // MSTranslateService against the translator stand-in that hosts.sh starts. The credentials are
    // static, so tests that set them share this collection.
    [Collection("MSTranslateService")]
    public class TranslatorTests
    {
        /// <summary>
        /// Sets the working credentials and returns the header from MSTLogon; its status string is
        /// not checked here, so a failed logon only shows up in the caller's later assertions.
        /// </summary>
        static string Logon()
        {
            MSTranslateService.CLIENT_ID = "client";
            MSTranslateService.CLIENT_SECRET = "secret";
            string result = "";
            return MSTranslateService.MSTLogon(ref result);
        }

        static int CountFrames(string path, out bool hasTag)
        {
            // The using block closes the reader so the caller can delete the file afterwards;
            // frames are counted by reading until ReadNextFrame returns null.
            using (var reader = new Mp3FileReader(path))
            {
                hasTag = reader.Id3v2Tag != null;
                int n = 0;
                while (reader.ReadNextFrame() != null) n++;
                return n;
            }
        }

        static string Speech(string token, string text, string language)
        {
            // Writes speech into a fresh temp file and asserts success before handing back the
            // path, which the caller must delete.
            string path = Path.GetTempFileName();
            string result = "";
            MSTranslateService.MSTGenerateSpeechFile(token, text, language, path, ref result);
            Assert.Equal("<okay/>", result);
            return path;
        }

        [Fact]
        public void LogonGivesBearerToken()
        {
            MSTranslateService.CLIENT_ID = "client";
            MSTranslateService.CLIENT_SECRET = "secret";
            string result = "";
            string header = MSTranslateService.MSTLogon(ref result);
            Assert.Equal("<okay/>", result);
            // A usable header is "Bearer " followed by a non-empty token.
            Assert.StartsWith("Bearer ", header);
            Assert.True(header.Length > "Bearer ".Length);
        }

        [Fact]
        public void TranslateWithAndWithoutSourceLanguage()
        {
            string token = Logon();
            string result = "";
            // The expected text shows the translator's answer: the input prefixed by
            // "[source>target]".
            Assert.Equal("[en>de] Hello world", MSTranslateService.MSTTranslate(token, "Hello world", "en", "de", ref result));
            Assert.Equal("<okay/>", result);
            // no source language: it is detected first
            Assert.Equal("[fr>en] je suis avec vous", MSTranslateService.MSTTranslate(token, "je suis avec vous", "", "en", ref result));
            Assert.Equal("<okay/>", result);
        }

        [Fact]
        public void SpeechFileIsMp3ReadFrameByFrame()
        {
            string token = Logon();
            string shortFile = Speech(token, "Hi", "en");
            // Passing null as the language still yields speech, and the longer sentence must give
            // more frames than "Hi".
            string longFile = Speech(token, "Das ist nicht das Ende", null);
            bool tag;
            int shortFrames = CountFrames(shortFile, out tag);
            Assert.True(tag);
            Assert.True(shortFrames > 0);
            Assert.True(CountFrames(longFile, out tag) > shortFrames);
            File.Delete(shortFile);
            File.Delete(longFile);
        }

        [Fact]
        public void EmptyCredentialsGiveErrorNotException()
        {
            MSTranslateService.CLIENT_ID = "";
            MSTranslateService.CLIENT_SECRET = "";
            string result = "";
            string header = MSTranslateService.MSTLogon(ref result);
            // Empty credentials give an empty header instead of an exception.
            Assert.Equal("", header);
            Assert.StartsWith("<err>", result);
            Assert.EndsWith("</err>", result);
            // without a token the translator refuses, and that too comes back as an error
            MSTranslateService.MSTTranslate(header, "Hello", "en", "de", ref result);
            Assert.StartsWith("<err>", result);
        }
    }
}
