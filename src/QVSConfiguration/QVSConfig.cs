using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace QVSConfiguration
{
    /// <summary>
    /// Reads the image jobs and parameters from QVSConfig.xml in the QVSData data folder. The file
    /// is read again by each member, so a missing or broken file surfaces from the member called.
    /// </summary>
    public class QVSConfig
    {
        public QVSConfig()
        {
            try
            {
                // The worker writes its diagnostics file in Logs and cannot report it when that fails.
                Directory.CreateDirectory(ApplicationDataFolder + @"\Logs");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The QVSData program's data folder, with no separator at its end.
        /// </summary>
        public string ApplicationDataFolder
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\QVSData";
            }
        }

        public List<string> GetImageJobsList()
        {
            List<string> jobs = new List<string>();
            foreach (XmlElement job in LoadConfig().SelectNodes("/QVSConfig/ImageJobs/ImageJob"))
            {
                jobs.Add(job.GetAttribute("Name"));
            }
            return jobs;
        }

        public object GetParameterForID(EnumSets.PValues id, object defaultValue = null)
        {
            foreach (XmlElement parameter in LoadConfig().SelectNodes("/QVSConfig/Parameters/Parameter"))
            {
                if (parameter.GetAttribute("ID") == id.ToString())
                {
                    return parameter.InnerText.Trim();
                }
            }
            return defaultValue;
        }

        public string ImageURL(string job)
        {
            return ImageJob(job).GetAttribute("URL");
        }

        // Minutes between two launches.
        public int ImageLapseTime(string job)
        {
            return ImageJobValue(job, "LapseTime");
        }

        // Minutes added to the lapse time.
        public int ImageDelayOffset(string job)
        {
            return ImageJobValue(job, "DelayOffset");
        }

        // 0 no day rule, 1 day of the week, 2 day of the month, 3 every n-th day of the year.
        public int DayMode(string job)
        {
            return ImageJobValue(job, "DayMode");
        }

        public int DayOrInterval(string job)
        {
            return ImageJobValue(job, "DayInterval");
        }

        // UTC hour, or -1 for no hour window.
        public int ImageStartHour(string job)
        {
            return ImageJobValue(job, "StartHour");
        }

        public int ImageEndHour(string job)
        {
            return ImageJobValue(job, "EndHour");
        }

        private int ImageJobValue(string job, string attribute)
        {
            return XmlConvert.ToInt32(ImageJob(job).GetAttribute(attribute));
        }

        private XmlElement ImageJob(string job)
        {
            foreach (XmlElement element in LoadConfig().SelectNodes("/QVSConfig/ImageJobs/ImageJob"))
            {
                if (element.GetAttribute("Name") == job)
                {
                    return element;
                }
            }
            throw new ArgumentException("The image job " + job + " is not in QVSConfig.xml");
        }

        private XmlDocument LoadConfig()
        {
            XmlDocument document = new XmlDocument();
            document.Load(ApplicationDataFolder + @"\QVSConfig.xml");
            return document;
        }
    }
}
