using System;
using System.IO;
using System.Net;

namespace ImageDownloadClass
{
    /// <summary>
    /// Downloads a job's image from its web source into the Images folder of the QVSData data
    /// folder, for the QVSData program to take up.
    /// </summary>
    public class ImageDownloadController
    {
        public void DownloadImage(string jobClass)
        {
            QVSConfiguration.QVSConfig objQVS = new QVSConfiguration.QVSConfig();
            string url = objQVS.ImageURL(jobClass);
            string imagesFolder = objQVS.ApplicationDataFolder + @"\Images";
            byte[] image;

            using (WebClient client = new WebClient())
            {
                image = client.DownloadData(url);
            }
            // Written only once the whole image has arrived, so a failed download keeps the one before.
            Directory.CreateDirectory(imagesFolder);
            File.WriteAllBytes(imagesFolder + @"\" + jobClass + Path.GetExtension(new Uri(url).AbsolutePath), image);
        }
    }
}
