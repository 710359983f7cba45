using DotNetNuke.Services.Scheduling;
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Xml;
using System.Linq;
using DotNetNuke.Services.Exceptions;
using ICSharpCode.SharpZipLib.Zip;
using DotNetNuke.Data;


namespace BackItUp
{
    public class BackItUp
    {
        //for zipping method variable;
        public static ArrayList _Files = new ArrayList();

        public static String[] getConfig()
        {
            //Load Config File
            XmlDocument doc = new XmlDocument();
            doc.Load(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");

            //Get Root Node
            XmlElement root = doc.DocumentElement;

            // Select the list of nodes that match the XPath expression
            XmlNodeList nodeList = root.SelectNodes("//Settings//add");

            String[] configVal = new string[7];

            // Loop through all the nodes that matched the XPath expression
            foreach (XmlNode node in nodeList)
            {
                //Save Name of Node and Node Value
                String nodeName = node.Attributes["name"].Value;
                String nodeVal = node.Attributes["value"].Value;

                //Assign values to corresponding variables
                if (nodeName == "ArchiveName")
                    configVal[0] = nodeVal;
                else if (nodeName == "DBBakName")
                    configVal[1] = nodeVal;
                else if (nodeName == "PasswordBool")
                    configVal[2] = nodeVal;
                else if (nodeName == "Password")
                    configVal[3] = nodeVal;
                else if (nodeName == "CompressionLevel")
                    configVal[4] = nodeVal;
                else if (nodeName == "LastBackup")
                    configVal[5] = nodeVal;
                else if (nodeName == "TargetFolder")
                    configVal[6] = nodeVal;

            }

            return configVal;
        }

        public void setConfig(String arcName, String dbName, String boolPass, String pass, String compressLevel, String lastBackup, String targetFolder)
        {
            //load config xml for new settings
            XmlDocument doc = new XmlDocument();
            doc.Load(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");

            //Get Root Node
            XmlElement root = doc.DocumentElement;

            // Select the list of nodes that match the XPath expression
            XmlNodeList nodeList = root.SelectNodes("//Settings//add");

            // Loop through all the nodes that matched the XPath expression
            foreach (XmlNode node in nodeList)
            {
                //Save Name of Node and Node Value
                String nodeName = node.Attributes["name"].Value;
                String nodeVal = node.Attributes["value"].Value;

                //Assign values to corresponding variables
                if (nodeName == "ArchiveName")
                {
                    node.Attributes["value"].Value = arcName;
                    doc.Save(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");
                }
                else if (nodeName == "DBBakName")
                {
                    node.Attributes["value"].Value = dbName;
                    doc.Save(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");
                }
                else if (nodeName == "PasswordBool")
                {
                    node.Attributes["value"].Value = boolPass;
                    doc.Save(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");
                }
                else if (nodeName == "Password")
                {
                    node.Attributes["value"].Value = pass;
                    doc.Save(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");
                }
                else if (nodeName == "CompressionLevel")
                {
                    node.Attributes["value"].Value = compressLevel;
                    doc.Save(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");
                }
                else if (nodeName == "LastBackup")
                {
                    node.Attributes["value"].Value = lastBackup;
                    doc.Save(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");
                }
                else if (nodeName == "TargetFolder")
                {
                    node.Attributes["value"].Value = targetFolder;
                    doc.Save(HttpRuntime.AppDomainAppPath + "//DNNBackItUp.config");
                }
            }
        }

        public void backupDB()
        {
            //grabs and sets config file for DB backup.
            //Connect Via Dataprovider
            string connectionString = DataProvider.Instance().ConnectionString;

            //Open sqlConn
            using (SqlConnection sqlConn = new SqlConnection(connectionString))
            {
                //gets db file name
                String bakName = getConfig().GetValue(1).ToString();

                if (bakName == "")
                    bakName = "DatabaseBackup";

                String bakPath, backupStatement;

                //Create Path
                bakPath = HttpRuntime.AppDomainAppPath + "\\" + bakName + ".bak";

                //Create Backup Statement
                backupStatement = "backup database @dbName To DISK=@diskPath";

                //Prepare Sql to run Backup
                using (SqlCommand cmd = new SqlCommand(backupStatement, sqlConn))
                {
                    cmd.Parameters.AddWithValue("@dbName", dbName());
                    cmd.Parameters.AddWithValue("@diskPath", bakPath);

                    //Open Connection
                    sqlConn.Open();

                    //Execute Backup
                    cmd.ExecuteNonQuery();

                    //DB is backed up and there is a .bak file that
                    //is sitting in the website root of the portal.

                    //Close Connection Properly
                    sqlConn.Close();
                }
            }




        }

        public String dbName()
        {
            string retVal = "";
            //Connect Via Dataprovider
            string connectionString = DataProvider.Instance().ConnectionString;

            //Get DB Name
            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = "select db_name()";
            SqlDataReader sdr = cmd.ExecuteReader();

            while (sdr.Read())
                retVal = sdr[0].ToString();

            sdr.Close();
            conn.Close();

            //Return DB name
            return retVal;
        }

        //Collects the files below the search path into _Files
        public static void buildList(string SearchPath, int RecursionLevel)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(SearchPath);
            DirectoryInfo[] diArr = dirInfo.GetDirectories();

            if (RecursionLevel != 1)
            {
                foreach (DirectoryInfo di in diArr)
                {
                    buildList(di.FullName, RecursionLevel - 1);
                }
            }
            FileInfo[] fileArr = dirInfo.GetFiles();
            foreach (FileInfo fi in fileArr)
            {
                _Files.Add(fi.FullName);
            }
        }



        public void zipFolder(string basePath, string fileName, bool deleteAfter)
        {
            zipFolder(basePath, fileName, 9, "%%NOPASSWORD%%", deleteAfter); //default to max zip and no password
        }



        public void zipFolder(string basePath, string fileName, int compressionLevel, string passWord, bool deleteAfter)
        {
            ZipOutputStream s = new ZipOutputStream(File.Create(fileName));
            s.SetLevel(compressionLevel);

            if (passWord != "%%NOPASSWORD%%")
                s.Password = passWord;

            buildList(basePath, 0); //populate the global _Files ArrayList


            foreach (string file in _Files)
            {
                //leaves out the archive being written and the earlier backup archives, else each archive holds those before it
                if (Path.GetFullPath(file) == Path.GetFullPath(fileName) || (Path.GetFileName(file).StartsWith("DNNBACKUP_") && file.EndsWith(".zip")))
                    continue;
                string entryName = Path.GetFullPath(file).Replace(basePath, ""); // Removes drive from name and fixes slash direction
                ZipEntry entry = new ZipEntry(entryName);
                entry.CompressionMethod = CompressionMethod.Deflated;
                try
                {  //improves handling of subfolders by adding a try block and logging error on exception, then allowing the loop to continue to next file.
                    FileStream fs = File.OpenRead(file);
                    s.PutNextEntry(entry);
                    byte[] buffer = new byte[1024];
                    int sourceBytes;
                    while ((sourceBytes = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        s.Write(buffer, 0, sourceBytes);
                    }
                    fs.Close();
                }
                catch (Exception ex)
                {
                    writeException(ex.Message + Environment.NewLine);
                    Exceptions.LogException(ex);
                }
            }
            s.CloseEntry();
            s.Close();
            if (deleteAfter)
            {
                Directory.Delete(basePath, true);
            }
        }

        public void writeException(string exceptionMessage)
        {
            string appPath = HttpRuntime.AppDomainAppPath;
            StreamWriter sw = new StreamWriter(appPath + "\\exceptionReport.txt", true);
            sw.Write(exceptionMessage);
            sw.Close();
        }


        //---BEGIN BACKUP EXECUTION---//
        //This Function does the following;
        //Grabs the Configuration Settings (getConfig())
        //Collects the configuration values into a string array
        //Calls on the backup database mechanism (backupDB())
        //Gathers the relevant vars and calls the zipFolder() function
        public void executeBackup()
        {
            _Files.Clear();

            string compLevel = getConfig().GetValue(4).ToString();

            if (compLevel == "")
                compLevel = "9";

            string passWord = getConfig().GetValue(3).ToString();
            string passWordBool = getConfig().GetValue(2).ToString();

            if (passWordBool == "False")
            {
                passWord = "%%NOPASSWORD%%";
            }
            else
            {
                if (passWord == "")
                    passWord = "%%NOPASSWORD%%";
            }


            string arcName = getConfig().GetValue(0).ToString();


            string dateStamp, appPath, targetFile;

            //Start DB Backup Phase
            backupDB();

            //Start Config + zip Phase
            //date stamp for the archive name, each day's call
            //will execute a new filename
            dateStamp = DateTime.Now.Year + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString();

            //setup path and file to execute backup
            appPath = HttpRuntime.AppDomainAppPath;

            targetFile = "";

            if (arcName == "")
            {
                String targetFolder = getConfig().GetValue(6).ToString();

                if (targetFolder == "")
                    targetFile = HttpRuntime.AppDomainAppPath + "Portals\\0\\DNNBACKUP_" + dateStamp + ".zip";
                else
                    targetFile = HttpRuntime.AppDomainAppPath + targetFolder + "\\DNNBACKUP_" + dateStamp + ".zip";
            }
            else
            {
                String targetFolder = getConfig().GetValue(6).ToString();

                if (targetFolder == "")
                    targetFile = HttpRuntime.AppDomainAppPath + "Portals\\0\\" + arcName + ".zip";
                else
                    targetFile = HttpRuntime.AppDomainAppPath + targetFolder + "\\" + arcName + ".zip";
            }

            //Execute Backup
            zipFolder(appPath, targetFile, Convert.ToInt32(compLevel), passWord, false);

            //Delete DB Backup and Exception Report IF it exists on good run
            cleanExcAndBak();

            //Finish by setting the config back to default values with new time:
            setConfig(getConfig().GetValue(0).ToString(), getConfig().GetValue(1).ToString(), getConfig().GetValue(2).ToString(),
                       getConfig().GetValue(3).ToString(), getConfig().GetValue(4).ToString(),
                       (DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString()), getConfig().GetValue(6).ToString());

        }

        public void cleanExcAndBak()
        {
            //preset the file paths for better readability.
            String excPath, bakPath, defaultBakPath;

            excPath = HttpRuntime.AppDomainAppPath + @"\exceptionReport.txt";

            bakPath = HttpRuntime.AppDomainAppPath + getConfig().GetValue(1).ToString() + ".bak";

            defaultBakPath = HttpRuntime.AppDomainAppPath + @"\DatabaseBackup.bak";

            //Delete Exception Report, regardless if it exists or not.
            File.Delete(excPath);


            try
            {
                File.Delete(bakPath);
            }
            //Just Proceed
            catch { }

            //delete default backupDB file, if exists.
            try
            {
                File.Delete(defaultBakPath);
            }
            //Just Proceed
            catch { }
        }
    }
}
