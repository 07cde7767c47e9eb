using System;

namespace Freda_Maui.Model
{
    public class WordDetails
    {
        public WordDetails()
        {
        }
        public String text;
        public String associatedLabel;
        public WordRef wr;
        /// <summary>
        /// The first word of the selection is in wr.
        /// </summary>
        public WordRef endWordRef; // Normally this will be null. But when you select more than one word, then it will NOT be null, and it will be the last of the selected words.
        public bool isImage;
        public bool isHref;
        public bool isBookmark;
        public int bookmarkColour;
        public bool isHighlight;
        public int highlightColour;

        public bool isFoundText;

        public float x1; // in Unity this would be the top left hand corner; in Java/XAML it's the bottom left hand corner
        public float y1;
        public float x2; // in Unity this would be bottom right hand corner, in Java/XAML it's top right hand corner.
        public float y2;

        /// <summary>
        /// Formatting-image names are logged here as unexpected and count as not real.
        /// </summary>
        public bool isRealImage
        {
            get
            {
                if (!isImage)
                {
                    return false;
                }
                if (text == "parabreak" || text == "direction-rtl" || text == "direction-ltr")
                {
                    App.LogMessage("DEBUG: WordDetails.isRealImage accessor: word details have text corresponding to a formatting image; such word details should never be created.");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The opposite of isRealImage for image details, and false for anything that is not an
        /// image.
        /// </summary>
        public bool isFormattingImage
        {
            get
            {
                if (!isImage)
                {
                    return false;
                }
                if (text == "parabreak" || text == "direction-rtl" || text == "direction-ltr")
                {
                    App.LogMessage("DEBUG: WordDetails.isFormattingImage accessor: word details have text corresponding to a formatting image; such word details should never be created.");
                    return true;
                }
                return false;
            }
        }

    }
}
