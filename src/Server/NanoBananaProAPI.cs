namespace AIDesktopTools.Server
{
    /// <summary>
    /// Nano Banana image generation/editing: the same submit-and-poll service as GPT Image 2, on
    /// the winfalnano base. POST /predictions submits (the form's "mode" tells banana1 from
    /// banana2), POST /query polls.
    /// </summary>
    public class NanoBananaProAPI : GptImage2API
    {
        private const string API_BASE = "https://imaging.example/api/winfalnano";

        public NanoBananaProAPI(string customEndpoint = "/predictions", string customApiBase = null)
            : base(customEndpoint, string.IsNullOrEmpty(customApiBase) ? API_BASE : customApiBase)
        {
        }
    }

    /// <summary>
    /// Nano Banana V1: the Pro service, asked with mode banana1.
    /// </summary>
    public class NanoBananaV1API : NanoBananaProAPI
    {
    }

    /// <summary>
    /// Nano Banana Pro text to image: POST /text2image on the winfalnano base, polled like the
    /// other Nano Banana tasks.
    /// </summary>
    public class NanoBananaText2ImageAPI : NanoBananaProAPI
    {
        public NanoBananaText2ImageAPI(string customApiBase) : base("/text2image", customApiBase)
        {
        }

        public void text2image(System.Collections.Generic.Dictionary<string, object> form_data, Utils.HttpUtils.ResponseEvent responseEvent)
        {
            predictions(form_data, responseEvent);
        }
    }
}
