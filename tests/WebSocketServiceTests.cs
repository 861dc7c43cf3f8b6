/*
 * xUnit tests for WebSocketService. One test checks that a blank room or key is refused through
 * OnConnectionStatusChanged. Others push an encrypted QUICK_DROP_BROADCAST through the private
 * message handler and inspect the file reported by OnFileReceived. The rest check the static MIME
 * and extension lookups. The name-clash test relies on the first saved file still being in
 * AppFixture.ReceivedDir when the second arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

namespace BriveVio.Tests
{
    public class WebSocketServiceTests
    {
        [Fact]
        public void EmptyRoomOrKeyIsRefused()
        {
            var service = new WebSocketService();
            var messages = new List<string>();
            service.OnConnectionStatusChanged += (connected, message) => messages.Add(message);
            // A room of only whitespace counts as missing, the same as the empty key on the next
            // call.
            service.Connect(" ", "key", AppFixture.RelayUrl);
            service.Connect("ROOM", "", AppFixture.RelayUrl);
            // Each refused call raises exactly one status message, and both carry the same text.
            Assert.Equal(new[] { "Room ID and Password required", "Room ID and Password required" }, messages);
        }

        /// <summary>Hands the service an incoming QUICK_DROP_BROADCAST and returns where it saved the file.</summary>
        private static string Receive(string fileName, string dataUri)
        {
            var service = new WebSocketService();
            // The private access code must equal the key used for Encrypt below, or the handler
            // could not decrypt the payload.
            typeof(WebSocketService).GetField("currentAccessCode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, "key");
            string saved = null;
            service.OnFileReceived += (path, name, sender, mime) => saved = path;
            EncryptedBundle bundle = NativeCrypto.Encrypt(dataUri, "key");
            var metadata = new Dictionary<string, object> { { "senderDeviceName", "Phone" } };
            // Leaving fileName out when null exercises the unnamed-file path.
            if (fileName != null) metadata["fileName"] = fileName;
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "type", "QUICK_DROP_BROADCAST" },
                { "metadata", metadata },
                { "encrypted", new Dictionary<string, object> { { "iv", bundle.iv }, { "salt", bundle.salt }, { "ciphertext", bundle.ciphertext } } }
            });
            // The JSON goes straight to the private handler, so no socket or relay is involved.
            typeof(WebSocketService).GetMethod("ProcessIncomingMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { json });
            return saved;
        }

        [Fact]
        public void IncomingNamesKeepTheirLastPartAndAClashGetsAFourCharacterSuffix()
        {
            // The random eight-hex tail keeps earlier runs' files from causing a clash before the
            // second receipt.
            string name = "clash-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The directory part of the sender's name is dropped, keeping only the last segment.
            Assert.Equal(Path.Combine(AppFixture.ReceivedDir, name + ".txt"), Receive("dir/sub/" + name + ".txt", "data:text/plain;base64,QQ=="));
            string second = Receive(name + ".txt", "data:text/plain;base64,Qg==");
            Assert.Matches("^" + name + "_[0-9a-f]{4}\\.txt$", Path.GetFileName(second));
            // Reading back the second payload shows the new file did not overwrite the first.
            Assert.Equal("B", File.ReadAllText(second));
        }

        [Fact]
        public void AnUnnamedDataUriIsSavedAsCKReceivedWithTheExtensionOfItsType()
        {
            string saved = Receive(null, "data:image/jpeg;base64,/9j/");
            // The expected name is CK_Received_, eight digits, an underscore and six digits, with
            // .jpg taken from image/jpeg.
            Assert.Matches("^CK_Received_[0-9]{8}_[0-9]{6}\\.jpg$", Path.GetFileName(saved));
        }

        [Fact]
        public void MimeTypesAndExtensionsMapInTheirOrder()
        {
            // The lookup ignores case and any directory in the path.
            Assert.Equal("image/jpeg", WebSocketService.GetMimeType("a/PHOTO.JPEG"));
            Assert.Equal("audio/mpeg", WebSocketService.GetMimeType("song.mp3"));
            Assert.Equal("application/octet-stream", WebSocketService.GetMimeType("README"));
            Assert.Equal(".jpg", WebSocketService.GetExtensionFromMime("image/jpeg"));
            // video/mpeg is expected to give .mp3, so the check for the audio type comes first.
            Assert.Equal(".mp3", WebSocketService.GetExtensionFromMime("video/mpeg"));
            Assert.Equal(".mp4", WebSocketService.GetExtensionFromMime("video/mp4"));
            Assert.Equal(".bin", WebSocketService.GetExtensionFromMime("text/plain"));
            Assert.Equal(".bin", WebSocketService.GetExtensionFromMime(null));
        }
    }
}
