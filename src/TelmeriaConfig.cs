using System.Collections.Generic;

namespace MileTor
{

    /// <summary>
    /// Serialized whole to config.json by Telmeria.Initialize, so each property name becomes a JSON
    /// key and renaming one changes the file.
    /// </summary>
    public class TelmeriaConfig
    {
        // Widget initialization configuration
        public string Domain { get; set; } = string.Empty;
        public string PlatformId { get; set; } = string.Empty;
        public string AppId { get; set; } = string.Empty;
        public string WidgetType { get; set; } = "helpcenter_and_webchat";
        public bool EnableLogging { get; set; } = false;

        // User information
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string UserAuthToken { get; set; } = string.Empty;

        // Language and contents
        public string Language { get; set; } = "en";
        public string ConversationPrefillText { get; set; } = string.Empty;

        // User information protection
        public bool FullPrivacy { get; set; } = false;

        // Additional configuration
        public string InitialUserMessage { get; set; } = string.Empty;
        /// <summary>
        /// Cifs, Tags and Filter have no default and are written as null unless set.
        /// </summary>
        public Dictionary<string, object> Cifs { get; set; }
        public string FaqId { get; set; } = string.Empty;
        public string SectionId { get; set; } = string.Empty;
        public bool InitiateChatOnLoad { get; set; } = false;
        public bool ClearAnonymousUserOnLogin { get; set; } = false;
        public List<string> Tags { get; set; }
        public Dictionary<string, object> Filter { get; set; }
        /// <summary>
        /// Default Json.NET settings write an enum as its number, so reordering ResizeMode members
        /// changes the written value.
        /// </summary>
        public ResizeMode ResizeMode { get; set; }  
    }

 
    public enum ResizeMode
    {
        SlimRight,
        SlimLeft,
        SlimCenter,
        WideCenter,
        FullScreen
    }

}
