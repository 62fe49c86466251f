// Stand-in for the Unity packages the scripts use: uGUI, TextMeshPro, the event system, the Input System,
// scene loading, and UnityWebRequest, which really sends through WebClient (and so the http_proxy setting).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.UI
{
    public class InputField : Component
    {
        public string text = "";

        internal override string Shows()
        {
            return " [" + text + "]";
        }
    }

    /// <summary>
    /// This has no onClick event, unlike Unity's Button.
    /// </summary>
    public class Button : Component
    {
        public bool interactable = true;

        internal override string Shows()
        {
            return interactable ? " (enabled)" : " (disabled)";
        }
    }

    public class Image : Component
    {
        public Color color = new Color(1, 1, 1);

        internal override string Shows()
        {
            return " " + color;
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text = "";

        internal override string Shows()
        {
            return " \"" + text + "\"";
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace UnityEngine.InputSystem
{
    public class InputValue
    {
        readonly object value;

        public InputValue(object value)
        {
            this.value = value;
        }

        public T Get<T>()
        {
            return (T)value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // Done on a following frame, once the scene registered under that name is built
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return Engine.LoadLater(sceneName);
        }
    }
}

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        string sectionData { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public string sectionName { get; }
        public string sectionData { get; }

        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            sectionData = data;
        }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequest
    {
        string url;
        NameValueCollection form;

        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest { url = uri };
        }

        /// <summary>
        /// The sections are later sent by WebClient.UploadValues as a urlencoded form, not as
        /// multipart/form-data as Unity sends them.
        /// </summary>
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            UnityWebRequest request = new UnityWebRequest { url = uri, form = new NameValueCollection() };
            foreach (IMultipartFormSection section in multipartFormSections)
                request.form.Add(section.sectionName, section.sectionData);
            return request;
        }

        // Done once the answer is in
        public AsyncOperation SendWebRequest()
        {
            AsyncOperation operation = new AsyncOperation();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (WebClient client = new WebClient())
                        downloadHandler.text = form == null ? client.DownloadString(url) : Encoding.UTF8.GetString(client.UploadValues(url, form));
                }
                catch (WebException e)
                {
                    error = e.Message;
                    isHttpError = e.Response is HttpWebResponse;
                    isNetworkError = !isHttpError;
                }
                operation.isDone = true;
            });
            return operation;
        }
    }
}
