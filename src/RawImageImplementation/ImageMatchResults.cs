/*
 * Collects matches from a pattern search together with an overall status and an optional cutout
 * image; a new instance is empty and Failed until Add reports something else.
 */
using System;
using System.Collections;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    [Serializable]
    public class ImageMatchResults : Interface.Raw.IImageMatchResults
    {
        RawImage matchImage;

        public ImageMatchResults()
        {
            ResultCollection = new ArrayList();
            ImageMatchStatus = SuccesStatus.Failed;
        }

        #region IImageMatchResults Members

        public ArrayList ResultCollection { get; set; }

        public SuccesStatus ImageMatchStatus { get; set; }

        public RawImage MatchImage
        {
            get { return matchImage; }
            set
            {
                matchImage = null;
                if (value != null)
                {
                    matchImage = value;
                }
            }
        }

        /// <summary>
        /// Once any call has set Found, later calls leave the status as it is; a null match still
        /// updates the status but adds nothing to the collection.
        /// </summary>
        public void Add(Interface.Raw.IMatch match, SuccesStatus success)
        {
            // If any match was found, the result should be succes.
            if (ImageMatchStatus != SuccesStatus.Found)
            {
                ImageMatchStatus = success;
            }

            if (match != null)
            {
                ResultCollection.Add(match);
            }
        }

        #endregion
    }
}
