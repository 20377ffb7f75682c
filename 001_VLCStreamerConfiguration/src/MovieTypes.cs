/*
 * Describes movies reported by a server and movies tracked locally while a process plays or
 * converts them. GetMoviesResult is a struct that reads optional values from its createParams
 * dictionary. Its constructor turns a "segments-N" status into a time or percent progress text and
 * a readable status, so _status must be set before that step runs. MoviesWithProcessInfo is a
 * bindable class that raises PropertyChanged from its name, status, progress, type and
 * display-name setters. GetMoviesResultDict wraps a list of GetMoviesResult under the field name
 * "movies".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VLC_Streamer_Core.Annotations;

namespace VLC_Streamer_Configuration
{
    public class MovieTypes
    {
        /// <summary>
        /// As a struct, each copy has its own status and progress fields, but every copy shares the
        /// same createParams dictionary reference.
        /// </summary>
        public struct GetMoviesResult
        {
            /// <summary>
            /// Serialized as "params" in both XML (as an attribute) and JSON, rather than under the
            /// field name.
            /// </summary>
            [XmlAttribute("params")]
            [JsonProperty("params")]
            public Dictionary<string, object> createParams;
            private string _name;
            private string _status;
            private string _readableStatus;
            private string _formattedProgress;

            public string displayedName
            {
                get
                {
                    // A missing key gives an empty string, while a present value that is not a
                    // string gives null through the as cast.
                    if (!createParams.ContainsKey("name"))
                    {
                        return "";
                    }

                    try
                    {
                        return createParams["name"] as string;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public string fileToDelete
            {
                get
                {
                    // A missing key or a failed lookup gives an empty string; a non-string value
                    // still gives null from the as cast.
                    if (!createParams.ContainsKey("fileToDelete"))
                    {
                        return "";
                    }

                    try
                    {
                        return createParams["fileToDelete"] as string;
                    }
                    catch
                    {
                        return "";
                    }
                }
            }

            public string name
            {
                get { return _name; }
                set { _name = value; }
            }

            public string status
            {
                get
                {
                    // A raw "processing" status is reported as "not processed", and any other
                    // value passes through. setReadableStatus reads the _status field directly, so
                    // it never sees this mapping.
                    if (_status == "processing")
                    {
                        return "not processed";
                    }
                    return _status;
                }
                set { _status = value; }
            }

            public string serverId
            {
                get
                {
                    // A null dictionary, a missing key or a non-string value all give an empty
                    // string.
                    if (createParams != null && createParams.ContainsKey("serverid"))
                    {
                        return createParams["serverid"] as string ?? "";
                    }
                    return "";
                }
            }

            public string convertedpercent
            {
                get
                {
                    // Returns the progress digits only if they parse as an int. "17%" gives "17",
                    // while time text such as "00:01:20" or an empty progress fails the parse and
                    // gives null.
                    var value = (formattedProgress ?? "").Replace("%", "");
                    try
                    {
                        int.Parse(value);
                    }
                    catch
                    {
                        return null;
                    }
                    return value;
                }
            }
               

            /// <summary>
            /// Not serialized; it is computed from the status in the constructor.
            /// </summary>
            [JsonIgnore]
            public string readableStatus
            {
                get { return _readableStatus; }
                set { _readableStatus = value; }
            }

            [JsonIgnore]
            public string formattedProgress
            {
                get { return _formattedProgress; }
                set { _formattedProgress = value; }
            }

            /// <summary>
            /// A struct constructor must assign every field before calling an instance method, so
            /// both progress fields start as "" before setReadableStatus fills them.
            /// </summary>
            public GetMoviesResult(string _name, string _status, Dictionary<string, object> _createParams)
            {
                this._name = _name;
                this._status = _status;
                this.createParams = _createParams;

                _readableStatus = "";
                _formattedProgress = "";
                setReadableStatus(_createParams);
            }

            /// <summary>
            /// Picks time or percent progress for "segments-" statuses, then builds the readable
            /// text. Any other status is only title-cased.
            /// </summary>
            private void setReadableStatus(Dictionary<string, object> _createParams)
            {
                if (_status.StartsWith("segments-"))
                {
                    // Each segment counts as 10 seconds, so "segments-8" gives 80 seconds and
                    // "00:01:20". A suffix that is not an integer throws FormatException out of
                    // the constructor.
                    var numsegments = int.Parse(_status.Replace("segments-", ""))*10;
                    var showTime = new TimeSpan(0, 0, numsegments);
                    formattedProgress = string.Format("{0:00}:{1:00}:{2:00}", showTime.Hours, showTime.Minutes,
                        showTime.Seconds);
                    if (_createParams != null && _createParams.ContainsKey("movieinfo"))
                    {
                        // movieinfo may hold a Newtonsoft JObject or a plain dictionary. The
                        // JObject form is tried first.
                        var movieinfoJObject = _createParams["movieinfo"] as JObject;
                        if (movieinfoJObject != null && movieinfoJObject["duration"] != null && movieinfoJObject["duration"].ToString() != "0")
                        {
                            try
                            {
                                // Percent of duration, for example 120 seconds over a 600-second
                                // movie gives 120*0.9/600*99 = 17.82, shown as "17%". A duration of
                                // "0" keeps the time text.
                                var durationtimeInsecFloat =
                                    ((float) numsegments*0.9f/
                                     float.Parse(movieinfoJObject["duration"].ToString(),
                                         CultureInfo.InvariantCulture)*99);
                                // This branch has no upper cap on the percent, and a parse failure
                                // leaves the time text in place.
                                formattedProgress = ((int) durationtimeInsecFloat) + "%";
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            // This branch is also reached when movieinfo is a JObject with a
                            // missing or "0" duration. The dictionary cast then yields null, so
                            // the time text stays.
                            var movieinfoDict = _createParams["movieinfo"] as Dictionary<string, object>;
                            if (movieinfoDict != null && movieinfoDict.ContainsKey("duration") && movieinfoDict["duration"] != null)
                            {
                                try
                                {
                                    if (movieinfoDict["duration"].ToString() != "0")
                                    {
                                        var durationtimeInsecFloat =
                                            ((float)numsegments * 0.9f /
                                             float.Parse(movieinfoDict["duration"].ToString(),
                                                 CultureInfo.InvariantCulture) * 99);
                                        // A percent above 100 is dropped and the time text stays.
                                        // For example, 700 seconds over a 600-second movie gives
                                        // 103.95.
                                        if (durationtimeInsecFloat <= 100)
                                        {
                                            formattedProgress = ((int)durationtimeInsecFloat) + "%";
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    // More than 50 seconds means at least 6 segments. The label then says the
                    // movie can already be played.
                    if (numsegments > 50)
                    {
                        _readableStatus = "Ready to play now (Processed: " + formattedProgress + ")";
                    }
                    else
                    {
                        _readableStatus = "Processed: " + formattedProgress;
                    }
                }
                else
                {
                    // Uses the raw status with the current culture, so "ready" becomes "Ready" and
                    // "processing" becomes "Processing".
                    _readableStatus = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(_status);
                }
            }
        }

        /// <summary>
        /// Only the properties with setters that call OnPropertyChanged notify bindings. The public
        /// fields and VLCProcess change silently.
        /// </summary>
        public class MoviesWithProcessInfo : INotifyPropertyChanged
        {
            private string _name;
            private string _status;
            private string _fileType;
            private string _displayName;
            private string _formattedProgress;
            
            public string folder;
            public string serverId;
            public string File;
            public string FileToDelete;
            private Process _vlcProcess;
            public int processID;

            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }

            public string Status
            {
                get { return _status; }
                set
                {
                    _status =  value;
                    OnPropertyChanged("Status");
                }
            }

            public string FormattedProgress
            {
                get { return _formattedProgress; }
                set
                {
                    _formattedProgress = value;
                    OnPropertyChanged("FormattedProgress");
                }
            }

            public string FileType
            {
                get { return _fileType; }
                set
                {
                    _fileType = value;
                    OnPropertyChanged("FileType");
                }
            }

            /// <summary>
            /// Falls back to _name when no display name is set or it is empty. Setting it raises
            /// only "DisplayName".
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (!string.IsNullOrEmpty(_displayName))
                    {
                        return _displayName;
                    }
                    return _name;
                }
                set
                {
                    _displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }

            public Process VLCProcess
            {
                get { return _vlcProcess; }
                set
                {
                    _vlcProcess = value;
                }
            }

          
            /// <summary>
            /// Does not delete anything itself. It writes a UTF-8 text file with a new GUID name
            /// into the same directory as FileToDelete, holding that path as its content. A null or
            /// empty path does nothing, and write errors are swallowed.
            /// </summary>
            public void DeleteFileToDeleteIfExists()
            {
                if (string.IsNullOrEmpty(FileToDelete))
                {
                    return;
                }
                try
                {
                    System.IO.File.WriteAllText(Path.GetDirectoryName(FileToDelete) + "\\" + Guid.NewGuid()+ ".txt", FileToDelete, Encoding.UTF8);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Assigns the backing fields directly, so no PropertyChanged event fires during
            /// construction. processID stays 0.
            /// </summary>
            public MoviesWithProcessInfo(string _name, string displayName, string fileType, string folder, string _status,
                Process _process, string _fileToDelete, string _file, string serverId)
            {
                File = _file;
                _displayName = displayName;
                this._name = _name;
                _fileType = fileType;
                this._status = _status;
                VLCProcess = _process;
                FileToDelete = _fileToDelete;
                this.folder = folder;
                this.serverId = serverId;
            }

            /// <summary>
            /// Leaves every field at its default, so DisplayName returns null until a name is set.
            /// </summary>
            public MoviesWithProcessInfo()
            {
            }

            public event PropertyChangedEventHandler PropertyChanged;

            [NotifyPropertyChangedInvocator]
            private void OnPropertyChanged(string propertyName)
            {
                // Copying the delegate to a local means an unsubscribe between the null check and
                // the call cannot cause a null invocation.
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Holds the movie list under the field name "movies".
        /// </summary>
        public struct GetMoviesResultDict
        {
            public List<GetMoviesResult> movies;
        }
    }
}
