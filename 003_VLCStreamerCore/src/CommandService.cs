/*
 * Interprets request query strings from the client and turns each recognised command into a
 * serialized response. HandleCommand picks the command by substring match on command=..., reads
 * its parameters through CommandParser or ParamsHelper, and calls into BrowseHandler,
 * MainWindowModel or MovieListThread. The result is serialized as JSON, or as XML when ?format=xml
 * appears. The helper predicates let a caller tell test requests and file requests apart from
 * commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;

using Hobbyist_Core;
using Microsoft.WindowsAPICodePack.Shell;
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Core
{
    public static class CommandService
    {
        private const string BrowseDirToken = "&dir=";
        /// <summary>
        /// Same token as BrowseDirToken. The getpath command reads its dir value without
        /// percent-decoding, so the value must match the symbolic tokens literally.
        /// </summary>
        private const string GetPathDirToken = "&dir=";
        private const string DeleteToken = "&name=";
        private const string DeleteByIdToken = "&id=";

        /// <summary>
        /// Treats a null or empty command, the bare root, and /t or /T as a connectivity test.
        /// </summary>
        public static bool IsTestCommand(string cmd)
        {
            switch (cmd)
            {
                case null:
                case "/":
                case "/t":
                case "/T":
                case "":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces commas with spaces outside double-quoted parts and keeps them inside, putting
        /// the quotes back between pieces. After the split on the quote character, odd indices are
        /// the quoted parts. Example: a,"b,c",d splits into a, then b,c then ,d, and comes back as
        /// a "b,c" d. The last piece is never protected, so an unclosed a,"b,c gives a "b c.
        /// </summary>
        public static string componentsSeparatedByString(string args)
        {
            string[] subArr = args.Split('"');
            string newSubName = "";
            for (int i = 0; i < subArr.Length; i++)
            {
                if ((i % 2 == 1) && (i < subArr.Length - 1))
                    newSubName += subArr[i];
                else
                    newSubName += subArr[i].Replace(',', ' ');

                if ((subArr.Length > 1) && (i < subArr.Length - 1))
                    newSubName += "\"";
            }
            return newSubName;
        }

        /// <summary>
        /// Returns false with res empty for a null or unrecognised command, and true with the
        /// serialized response otherwise. The checks run in order and stop at the first match, so a
        /// query naming two commands is handled as the earlier one.
        /// </summary>
        public static bool HandleCommand(string cmd, out string res)
        {
            res = "";
            ResponseHandler.Format format = ResponseHandler.Format.Json;

            var startTicks = DateTime.Now.Ticks;

            #region Precheck commands
            if (cmd == null) 
                return false;
            #endregion

            // The literal ?format=xml anywhere in the query switches the response to XML; JSON is
            // the default.
            if (cmd.Contains("?format=xml")) format = ResponseHandler.Format.Xml;

            #region Browse
            if (cmd.Contains("command=browse"))
            {
                // The dir value is percent-decoded before browsing. FileNotFoundException and
                // AccessViolationException become an error Result in the requested format rather
                // than a failed request.
                var browseDir = System.Uri.UnescapeDataString(CommandParser.GetParam(cmd, BrowseDirToken));
                
                try
                {
                    res = ResponseHandler.GetResponse(BrowseHandler.Browse(browseDir), format);
                }
                catch (FileNotFoundException)
                {
                    res = ResponseHandler.GetResponse(new Result("", "File or folder not found"), format);
                }
                catch (AccessViolationException)
                {
                    res = ResponseHandler.GetResponse(new Result("", "You may not access this directory"), format);
                }
            }
            else if (cmd.Contains("command=getpath"))
            {
                var browseDir = CommandParser.GetParam(cmd, GetPathDirToken);
                res = ResponseHandler.GetResponse(BrowseHandler.GetPathEntry(browseDir), format);
            }
            #endregion Browse
            #region Delete
            else if (cmd.Contains("command=delete"))
            {
                var name = Uri.UnescapeDataString(CommandParser.GetParam(cmd, DeleteToken));
                var id = Uri.UnescapeDataString(CommandParser.GetParam(cmd, DeleteByIdToken));
                res = ResponseHandler.GetResponse(MainWindowModel.Instance.Delete(name,id), format);
            }
            #endregion Delete
            #region Movies
            else if (cmd.Contains("command=movies"))
            {
                try
                {
                    res = ResponseHandler.GetResponse(MovieListThread.GetMovies(), format);
                }
                catch (Exception e)
                {
                    res = ResponseHandler.GetResponse(new Result("", "Exception listing movies: " + e.Message), format);
                }
            }
            #endregion Movies

            
            #region Information
            else if (cmd.Contains("command=info"))
            {
                var paramsDic = ParamsHelper.ParseParams(cmd);
                res = ResponseHandler.GetResponse(MainWindowModel.Info(paramsDic), format);
            }
            #endregion Information
            #region Modify
            else if (cmd.Contains("command=modify"))
            {
                var paramsDic = ParamsHelper.ParseParams(cmd);
                res = ResponseHandler.GetResponse(MainWindowModel.Modify(paramsDic), format);
            }
            #endregion Modify
            #region Create
            else if (cmd.Contains("command=create2"))
            {
                var paramsDic = ParamsHelper.ParseParams(cmd);
                try
                {
                    res = ResponseHandler.GetResponse(MainWindowModel.Instance.Create2(paramsDic), format);
                }
                catch (Exception e)
                {
                    res = ResponseHandler.GetResponse(new Result("", "Exception adding movie: " + e.Message), format);
                }
            }
            else if (cmd.Contains("command=create"))
            {
                // Reached only for plain create: command=create is also a substring of
                // command=create2, which is tested first above.
                var paramsDic = ParamsHelper.ParseParams(cmd);
                try
                {
                    res = ResponseHandler.GetResponse(MainWindowModel.Instance.Create(paramsDic, false, false, false, false), format);
                }
                catch (Exception e)
                {
                    res = ResponseHandler.GetResponse(new Result("", "Exception adding movie: " + e.Message), format);
                }
            }
            #endregion Create
           
            else
                return false;

            // The elapsed time is the tick difference divided by ticks per millisecond, so 250000
            // ticks log as 25 ms. Only handled commands are logged.
            LogHelper.LogMessage("Command handled in " + (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond + " ms., data size returned: " + res.Length);
            return true;
        }

        /// <summary>
        /// Any query not starting with ?command= counts as a file request, including an empty
        /// query.
        /// </summary>
        public static bool IsFileRequestCommand(string query)
        {
            return !query.StartsWith("?command=");
        }
    }
}
