/*
 * Newtonsoft-mapped JSON shapes for messages exchanged with web content. An incoming command
 * carries a request id and a string payload, and a response echoes the command and id with a
 * success flag. There is also a path-and-type body for adding to the canvas, and a status enum for
 * edit-image data.
 */
using System;
using Newtonsoft.Json;

namespace Brireria.UI.Cloud.AIAgent
{
    internal class WebMessage
    {
        [JsonProperty("command")]
        public string Command;

        [JsonProperty("requestId")]
        public string RequestId;

        [JsonProperty("data")]
        public string Data;
    }

    internal class WebResponseMessage
    {
        [JsonProperty("success")]
        public bool IsSuccess;

        [JsonProperty("command")] 
        public string Command = "";

        /// <summary>
        /// Response fields start as empty strings, so an unset field serializes as "" rather than
        /// null.
        /// </summary>
        [JsonProperty("requestId")]
        public string RequestId = "";

        [JsonProperty("data")]
        public string Data = "";
    }

    internal class AddToCanvasBody
    {
        [JsonProperty("path")]
        public string Path = "";

        [JsonProperty("type")]
        public string Type = "";
    }

    internal enum AiAgentEditImageDataStatus
    {
        FileMissing,
        TooSmall,
        EmptyData,
        Success,
    }
}
