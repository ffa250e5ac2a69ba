// Stand-in for Unity's UI package, TextMesh Pro and the FMETP stream decoder, which can't be had
// here: only the members that the Bridge, its start and its tests call.
using StbImageSharp;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Texture
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
        public bool interactable = true;

        /// <summary>The host's pointer click.</summary>
        public void Click()
        {
            if (interactable && gameObject.activeInHierarchy)
            {
                onClick.Invoke();
            }
        }
    }

    public class Image : MonoBehaviour
    {
        public Color color = new Color(1, 1, 1);
    }

    public class RawImage : MonoBehaviour
    {
        public Texture texture;
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public float aspectRatio = 1;
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = string.Empty;
    }

    public class TMP_InputField : MonoBehaviour
    {
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        [SerializeField]
        private string _text = string.Empty;

        public string text
        {
            get => _text;
            set
            {
                _text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace FMSolution.FMETP
{
    /// <summary>
    /// Decodes frames of the form: the sender's label (2 bytes, little-endian), then a PNG or JPEG
    /// image, into the texture of the RawImage it is pointed at.
    /// </summary>
    public class GameViewDecoder : MonoBehaviour
    {
        public ushort label;
        public RawImage rawImage;

        public void Action_ProcessImageData(byte[] data)
        {
            if (data.Length < 2 || (data[0] | data[1] << 8) != label)
            {
                return;
            }
            var image = ImageResult.FromMemory(data[2..], ColorComponents.RedGreenBlueAlpha);
            rawImage.texture = new Texture2D(image.Width, image.Height);
        }
    }
}
