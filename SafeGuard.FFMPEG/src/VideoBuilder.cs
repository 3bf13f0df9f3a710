/*
 * Encodes JPEG images into a video file by running ffmpeg as a child process, in one of two ways.
 * In a file build, BeginBuild validates the settings and starts a worker thread that runs ffmpeg
 * over numbered .jpg files in a folder, reads its stderr to raise BuildProgress, then raises
 * BuildComplete. In a stream build, BeginStreamBuild starts ffmpeg reading JPEG data from its
 * standard input, each StreamBuildImagesAdd call writes one image to that pipe, and
 * StreamBuildComplete closes the pipe and waits for a pool thread that reads stderr and compares
 * ffmpeg's last reported frame with the number of frames written. Both paths share the busy flag,
 * the request id and ErrorMessage, so one instance runs one build at a time.
 */
using System;
using System.Drawing;
using System.Threading;
using System.IO;
using System.Diagnostics;

namespace SafeGuard.FFMPEG
{
    /// <summary>
    /// Provides a way to create video files from image frame files.
    /// </summary>
    public class VideoBuilder
    {
        /// <summary>
        /// The codecs supported by the stream build.
        /// </summary>
        public enum VideoBuilderCodec
        {
            /// <summary>
            /// Used only by stream builds, where it selects ffmpeg's mpeg4 encoder and honours the
            /// quality settings when BitRate is below 1; file builds ignore Codec.
            /// </summary>
            MPEG4 = 0,
            /// <summary>
            /// Selects the libx264 encoder in stream builds; that branch passes no -qmin or -qmax,
            /// so QualityMinimum and QualityMaximum have no effect with H264.
            /// </summary>
            H264=1
        }

            #region Properties

            /// <summary>
            /// root path of jpg files
            /// </summary>
            public string FrameSourcePath { get; set; }

            /// <summary>
            /// the output video filename
            /// </summary>
            public string VideoOutputFile { get; set; }

            /// <summary>
            /// Video dimensions
            /// </summary>
            public Size OutputSize { get; set; }

            /// <summary>
            /// Prepended to the zero-padded number pattern of file builds, e.g. prefix "img" with
            /// CountDigits 5 gives "img%05d.jpg", matching img00001.jpg, img00002.jpg and so on.
            /// </summary>
            public string FrameFilePrefix { get; set; }

            /// <summary>
            /// Frame rate meaning jpgs / second
            /// </summary>
            public int FrameRate { get; set; }

            /// <summary>
            /// Set by the validators and by _DoBuildProgressError; callers read it after a false
            /// return from BeginBuild or BeginStreamBuild, or when BuildComplete reports Success
            /// false.
            /// </summary>
            public string ErrorMessage { get; set; }

            /// <summary>
            /// Holds the ffmpeg stderr text gathered by a file build, one line per read; it is also
            /// passed as the error message when a file build does not reach 100 percent.
            /// </summary>
            public string OutputLog { get; set; }

            /// <summary>
            /// File builds accept only 100 to 100000 and always pass -b; stream builds accept 0 to
            /// 100000, and 0 means no -b argument, with MPEG4 then switching to fixed quality.
            /// </summary>
            public int BitRate { get; set; }

            /// <summary>
            /// Must lie in 1 to 31 in both validators; stream MPEG4 builds with BitRate below 1
            /// overwrite it with 2.
            /// </summary>
            public int QualityMinimum { get; set; }

            public int QualityMaximum { get; set; }

            /// <summary>
            /// Width of the zero padding in the frame file pattern; must be at least 1 for a file
            /// build.
            /// </summary>
            public int CountDigits { get; set; }

            /// <summary>
            /// Codec to use when creating video files.
            /// </summary>
            public VideoBuilderCodec Codec { get; set; }

            /// <summary>
            /// Holds the ffmpeg console command line parameters used in the current build.
            /// </summary>
            public string FFMPEGCommandLine { get; set; }

            /// <summary>
            /// First eight characters of a new GUID, assigned per started build and copied into
            /// every event raised for that build.
            /// </summary>
            private string _request_id = string.Empty;

            #endregion

            #region Events

            /// <summary>
            /// Carries the progress percentage, the success flag and the request id of the build
            /// that raised the event.
            /// </summary>
            public class BuildProgressEventArgs : EventArgs
            {
                public int PercentDone { get; set; }
                public bool Success { get; set; }
                public string RequestID { get; set; }

            }

            public delegate void BuildProgressDelegate(object sender, BuildProgressEventArgs e);

            /// <summary>
            /// Worker thread of the most recent file build or compatibility call; it is replaced on
            /// each start.
            /// </summary>
            Thread _t=null;
            /// <summary>
            /// Set when a build is accepted and cleared by _BeginBuild when it finishes or when
            /// validation or process start fails, so a second request on the same instance is
            /// refused.
            /// </summary>
            bool _this_instance_busy=false;

            /// <summary>
            /// Raised from the worker thread, so handlers that touch UI objects must marshal back
            /// to their own thread.
            /// </summary>
            public event BuildProgressDelegate BuildProgress;
            public event BuildProgressDelegate BuildComplete;

            /// <summary>
            /// Raises BuildComplete with Success false; ErrorMessage is only set when BuildComplete
            /// has a subscriber, so without one the error text is dropped.
            /// </summary>
            private void _DoBuildProgressError(string error_message)
            {
                if (BuildComplete != null)
                {
                    BuildProgressEventArgs e = new BuildProgressEventArgs();
                    e.Success = false;
                    this.ErrorMessage = error_message;
                    e.RequestID = _request_id;                    
                    BuildComplete(this, e);
                }
            }
            #endregion

            #region Constructor

            /// <summary>
            /// Constructor - sets inital properties.
            /// </summary>
            public VideoBuilder()
            {
                this.FFMPEGCommandLine = string.Empty;
                this.FrameSourcePath = string.Empty;
                this.VideoOutputFile = string.Empty;
                this.FrameFilePrefix = string.Empty;
                // These defaults pass stream validation, but BitRate 0 fails file-build
                // validation, so BeginBuild needs BitRate set to 100 or more first.
                this.OutputSize = new Size(320, 240);
                this.FrameRate = 10;
                this.BitRate = 0;
                this.QualityMaximum = 2;
                this.QualityMinimum = 2;
                this.CountDigits = 5;
                this.Codec = VideoBuilderCodec.MPEG4;
            }
            #endregion


            /// <summary>
            /// Create a video from sequentially numbered jpg files in specified directory.
            /// </summary>
            /// <param name="requstid">id of the started request</param>
            /// <returns>true if the build was started</returns>
            public bool BeginBuild(out string requstid)
            {
                requstid = string.Empty;
                // Both messages are reset before the busy check, so a refused request leaves only
                // the busy message in ErrorMessage.
                this.ErrorMessage = string.Empty;
                this.OutputLog = string.Empty;

                bool result = false;

                if (!_this_instance_busy)
                {
                    // Claims the instance before validating so a second call cannot start while
                    // this one is validating.
                    _this_instance_busy = true;

                    result = _Validate();
                    if (result)
                    {
                        // Guid.ToString gives the "D" format, so the eight characters are the hex
                        // digits before its first hyphen.
                        this._request_id = System.Guid.NewGuid().ToString().Substring(0, 8);
                        requstid = this._request_id;
                        // A new Thread is a foreground thread by default, so the process stays
                        // alive until the build finishes even if the caller's code exits.
                        _t = new Thread(new ParameterizedThreadStart(_BeginBuild));
                        _t.Start();
                    }
                    else
                    {
                        // Validation failed, so the instance is released and ErrorMessage keeps
                        // the validator's reason.
                        _this_instance_busy = false;
                    }
                }
                else
                {
                    this.ErrorMessage = "Cannot process request, this instance is busy. Create a seperate instance for each request";
                }

                return result;
            }

            /// <summary>
            /// Starts no encoding and checks neither the busy flag nor the settings; it hands back
            /// the id of the latest BeginBuild or BeginStreamBuild (empty if none) and later
            /// reports whether VideoOutputFile exists.
            /// </summary>
            public bool CompatibilityBeginBuildForStreamBuild(out string requestid)
            {
                requestid = _request_id;
                _t = new Thread(new ParameterizedThreadStart(_CompatibilityBeginBuildForStreamBuild));
                _t.Start();

               return true;
            }

            /// <summary>
            /// After a 3000 ms wait, reports 100 percent with Success equal to whether the output
            /// file exists, waits another 3000 ms, then raises BuildComplete the same way; when the
            /// file is missing, BuildComplete subscribers receive it twice, once through
            /// _DoBuildProgressError.
            /// </summary>
            private void _CompatibilityBeginBuildForStreamBuild(object state)
            {

                Thread.Sleep(3000);

                bool fileok;
                // The check happens once, after the first sleep; a file that appears later still
                // gives false.
                fileok = File.Exists(this.VideoOutputFile);

                if (BuildProgress != null)
                {
                    BuildProgressEventArgs a = new BuildProgressEventArgs();
                    a.PercentDone = 100;
                    a.Success = fileok;
                    a.RequestID = this._request_id;

                    BuildProgress(this, a);

                }

                if (!fileok)
                {
                    _DoBuildProgressError("Builder failed to create mp4 file. MP4 File not Found");
                }

                Thread.Sleep(3000);

                if (BuildComplete != null)
                {
                    BuildProgressEventArgs e = new BuildProgressEventArgs();
                    e.PercentDone = 100;
                    e.Success = fileok;
                    e.RequestID = this._request_id;

                    BuildComplete(this, e);
                }
            }



            /// <summary>
            /// Starts a build to which image data is streamed frame by frame.
            /// </summary>
            /// <param name="requstid">id of the started request</param>
            /// <returns>true if the build was started</returns>
            public bool BeginStreamBuild(out string requstid)
            {
                requstid = string.Empty;
                this.ErrorMessage = string.Empty;
                this.OutputLog = string.Empty;

                bool result = false;

                if (!_this_instance_busy)
                {
                    _this_instance_busy = true;

                    // On success the validator has already deleted any existing output file.
                    result = _ValidateForStream();
                    if (result)
                    {
                        this._request_id = System.Guid.NewGuid().ToString().Substring(0, 8);
                        requstid = this._request_id;
                        // Extracts and starts ffmpeg; a false result leaves the reason in
                        // ErrorMessage and releases the instance, though requstid has already been
                        // set.
                        result = _BeginStreamBuild();
                        if (!result)
                        {
                            _this_instance_busy = false;
                        }
                    }
                    else
                    {
                        _this_instance_busy = false;
                        // Appended, so the validator's specific reason stays at the front of the
                        // message.
                        this.ErrorMessage += " Videbuilder, Validation failed.";
                    }
                }
                else
                {
                    this.ErrorMessage = "Cannot process request, this instance is busy. Create a seperate instance for each request";
                }

                return result;
            }


            /// <summary>
            /// Differs from _Validate in needing no source folder or prefix, allowing BitRate 0,
            /// and checking only the upper size limits, so a width or height of 0 passes here.
            /// </summary>
            private bool _ValidateForStream()
            {
                bool result = false;
                if (!string.IsNullOrEmpty(this.VideoOutputFile))
                {
                    // An existing output file is deleted first; if deletion fails the file still
                    // exists, the size and rate checks are skipped, and result stays false with
                    // the delete message.
                    if (System.IO.File.Exists(this.VideoOutputFile))
                    {
                        try
                        {
                            System.IO.File.Delete(this.VideoOutputFile);
                        }
                        catch (Exception)
                        {
                            this.ErrorMessage = "Output file already exists, failed to delete";
                        }

                    }

                    if (!System.IO.File.Exists(this.VideoOutputFile))
                    {

                        // Widths up to 2999 pass; a width of 0 or below then leaves out the -s
                        // argument in _BeginStreamBuild, so ffmpeg keeps the input size.
                        if (this.OutputSize.Width< 3000)
                        {
                            if (this.OutputSize.Height < 3000)
                            {
                                // Accepts 1 to 29 frames per second.
                                if ((this.FrameRate > 0) && (this.FrameRate < 30))
                                {
                                    result = true;
                                    this.ErrorMessage = string.Empty;
                                }
                                else
                                {
                                    this.ErrorMessage = "Invalid frame rate , " + this.FrameRate.ToString();
                                }
                            }
                            else
                            {
                                this.ErrorMessage = "Invalid output size, " + this.OutputSize.ToString();
                            }
                        }
                        else
                        {
                            this.ErrorMessage = "Invalid output size, " + this.OutputSize.ToString();
                        }
                    }
                }
                else
                {
                    this.ErrorMessage = "No video output filename specified";
                }


                if (result)
                {
                    // The output path is wrapped in double quotes on the ffmpeg command line, so a
                    // quote in the name would break the argument.
                    if (this.VideoOutputFile.IndexOf('"') > -1)
                    {
                        result = false;
                        this.ErrorMessage = "Invalid characters in file name";
                    }
                    else if (this.QualityMinimum <1 || this.QualityMinimum >31 ||this.QualityMaximum <1 ||this.QualityMaximum >31)
                    {
                        result = false;
                        this.ErrorMessage = "Invalid Min or Max Quality setting";
                    }
                    else
                    {

                        // Zero is allowed here and means quality-based encoding for MPEG4 instead
                        // of a target bit rate.
                        if (this.BitRate < 0 || this.BitRate >100000)
                        {
                            result = false;
                            this.ErrorMessage = "Invalid BitRate setting";
                        }
                    }
                }

                return result;
            }


            /// <summary>
            /// Ensures required conditions are met before begining build
            /// </summary>
            /// <returns>true if ready to build</returns>
            private bool _Validate()
            {
                bool result = false;


                // The frame folder must exist; other errors are only checked once it does.
                if (Directory.Exists(this.FrameSourcePath))
                {
                    
                    if (!string.IsNullOrEmpty(this.VideoOutputFile))
                    {
                        if (File.Exists(this.VideoOutputFile))
                        {
                            try
                            {
                                File.Delete(this.VideoOutputFile);
                            }
                            catch (Exception)
                            {
                                this.ErrorMessage = "Output file already exists, failed to delete";
                            }

                        }

                        // Still true only when the delete above failed, which leaves result false
                        // with the delete message.
                        if (!File.Exists(this.VideoOutputFile))
                        {

                            // Both dimensions must lie in 1 to 2999; the frame rate in 1 to 29.
                            if (this.OutputSize.Width > 0 && this.OutputSize.Width < 3000)
                            {
                                if (this.OutputSize.Height > 0 && this.OutputSize.Height < 3000)
                                {
                                    if ((this.FrameRate > 0) && (this.FrameRate < 30))
                                    {
                                        result = true;
                                        this.ErrorMessage = string.Empty;
                                    }
                                    else
                                    {
                                        this.ErrorMessage = "Invalid frame rate , " + this.FrameRate.ToString();
                                    }
                                }
                                else
                                {
                                    this.ErrorMessage = "invalid output size, " + this.OutputSize.ToString();
                                }
                            }
                            else
                            {
                                this.ErrorMessage = "invalid output size, " + this.OutputSize.ToString(); 
                            }
                        }
                    }
                    else
                    {
                        this.ErrorMessage = "No video output filename specified";
                    }
                }
                else
                {
                    this.ErrorMessage = "Frame source path does not exists";
                }


                if (result)
                {
                    // FrameFilePrefix may be null here; it is then treated as empty for the quote
                    // check.
                    if (this.VideoOutputFile.IndexOf('"') > -1 || (this.FrameFilePrefix ?? string.Empty).IndexOf('"') > -1)
                    {
                        result = false;
                        this.ErrorMessage = "Invalid characters in file name";
                    }
                    else if (this.CountDigits < 1)
                    {
                        // A zero or negative padding width would give an invalid %0Nd pattern.
                        result = false;
                        this.ErrorMessage = "Invalid CountDigits setting";
                    }
                    else if (this.QualityMinimum < 1 || this.QualityMinimum > 31 || this.QualityMaximum < 1 || this.QualityMaximum > 31)
                    {
                        result = false;
                        this.ErrorMessage = "Invalid Min or Max Quality setting";
                    }
                    else
                    {

                        // Unlike stream builds, a file build needs an explicit bit rate because -b
                        // is always passed.
                        if (this.BitRate <100 || this.BitRate > 100000)
                        {
                            result = false;
                            this.ErrorMessage = "Invalid BitRate setting";
                        }
                    }
                }

                return result;
            }


            /// <summary>
            /// Runs on the worker thread started by BeginBuild and must end by clearing the busy
            /// flag; it reports either progress and completion, or a single error through
            /// _DoBuildProgressError.
            /// </summary>
            private void _BeginBuild(object state)
            {
                // Counts every .jpg in the folder, whatever its prefix, and uses that count as the
                // 100 percent mark; a folder that cannot be read counts as zero.
                int max = this.GetFrameCount(FrameSourcePath);

                string ffmpegexepath;

                // Gets the path of the ffmpeg executable from FFMPEGResource; it is deleted
                // together with its directory once the build ends.
                if (FFMPEGResource.ExtractFFMPEG(out ffmpegexepath))
                {

                    if (max > 0)
                    {

                        //process
                        Process p = new Process();
                        // Combines the folder with the printf-style pattern ffmpeg expands, e.g.
                        // folder C:\frames, prefix "img", CountDigits 5 gives
                        // C:\frames\img%05d.jpg.
                        string ipath = Path.Combine(FrameSourcePath, this.FrameFilePrefix+ "%0" + this.CountDigits.ToString() + "d.jpg");
                        p.StartInfo.FileName = ffmpegexepath;
                        // -r is placed before -i, so it sets the rate at which the frame files
                        // are read. -b, -s, -qmin and -qmax follow -i, so they apply to the output.
                        // The input pattern and the output path are wrapped in double quotes,
                        // which is why validation rejects '"' in those names.
                        p.StartInfo.Arguments = " -r " + this.FrameRate.ToString() 
                            + " -i \"" +  ipath + "\""
                            + " -b " + this.BitRate.ToString() 
                            + " -s " + this.OutputSize.Width.ToString()+"x"+this.OutputSize.Height.ToString() 
                            + " -qmin " + this.QualityMinimum.ToString()
                            + " -qmax " + this.QualityMaximum.ToString()
                            + " \"" + this.VideoOutputFile + "\"";

                        p.EnableRaisingEvents = false;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.RedirectStandardError = true;

                        p.Start();

                        // ffmpeg writes its progress lines, such as "frame=  120 fps=...", to
                        // stderr, so only this stream is read for progress.
                        StreamReader sr = p.StandardError;

                        // Every stderr line is also copied into a temporary file, which is closed
                        // and deleted after ffmpeg exits.
                        string templogfile = Path.GetTempFileName();
                        StreamWriter sw = new StreamWriter(templogfile);

                        bool foundevent = false;
                        int lastvalue = 0;
                        // Reads until stderr ends, which happens when ffmpeg exits or closes the
                        // stream.
                        do
                        {
                            
                            string line = sr.ReadLine();

                            this.OutputLog += line + Environment.NewLine;

                            int framenumber;
                            if (ParseFrameNumber(line, out framenumber))
                            {
                                // Percent is the reported frame over the number of .jpg files,
                                // e.g. frame 45 of 90 gives 50 and frame 90 of 90 gives 100;
                                // integer truncation means only a frame at least equal to max
                                // yields 100.
                                lastvalue = ((int)(((double)framenumber / max) * 100));
                                foundevent = true;
                                if (BuildProgress != null)
                                {
                                    // Clamping happens only when BuildProgress has a subscriber,
                                    // so without one a frame beyond the file count leaves
                                    // lastvalue above 100.
                                    if (lastvalue < 0)
                                    {
                                        lastvalue = 0;
                                    }
                                    if (lastvalue > 100)
                                    {
                                        lastvalue = 100;
                                    }

                                    BuildProgressEventArgs e = new BuildProgressEventArgs();
                                    e.PercentDone = lastvalue;
                                    e.Success = true;
                                    e.RequestID = this._request_id;

                                    BuildProgress(this, e);
                                }
                            }

                          
                            sw.WriteLine(line);

                        } while (!sr.EndOfStream);

                        sw.Close();
                        // Waits for ffmpeg to exit before the outcome is judged and the executable
                        // is deleted.
                        p.WaitForExit();
                        p.Close();

                        // Together with the next check, any run whose last percentage is not
                        // exactly 100, or which printed no frame line, is reported as an error
                        // carrying the whole stderr log.
                        if (foundevent && (lastvalue != 100))
                        {
                            _DoBuildProgressError(this.OutputLog);
                        }

                        if (!foundevent)
                        {
                            _DoBuildProgressError(this.OutputLog);
                        }


                        // Removes the temp log, the extracted executable and its folder; failures
                        // are ignored, so leftovers cause no build error.
                        try
                        {
                            System.IO.File.Delete(templogfile);
                            System.IO.File.Delete(ffmpegexepath);

                            //Delete the directory containing ffmpeg.exe
                            System.IO.Directory.Delete(Path.GetDirectoryName(ffmpegexepath));
                        }
                        catch (Exception)
                        {
                        }



                        // Success is raised only when the last computed percentage was exactly
                        // 100.
                        if (foundevent && lastvalue == 100)
                        {
                            if (BuildComplete != null)
                            {
                                BuildProgressEventArgs e = new BuildProgressEventArgs();
                                e.PercentDone = lastvalue;
                                e.Success = true;
                                e.RequestID = this._request_id;
                                BuildComplete(this, e);
                            }
                        }

                    }
                    else
                    {
                        // Zero .jpg files in the folder means no process is started at all.
                        _DoBuildProgressError("No frames found in source directory, " + this.FrameSourcePath);
                    }
                }
                else
                {
                    _DoBuildProgressError("Failed to create ffmpeg.exe");
                }

                // Reached on every path that does not throw, so the instance can take another
                // BeginBuild afterwards.
                _this_instance_busy = false;

            }

            /// <summary>
            /// true if line starts with frame context.
            /// </summary>
            /// <param name="line"></param>
            /// <returns></returns>
            private bool ParseFrameNumber(string line, out int number)
            {
                // Reads the number between "frame=" and the next 'f'; for "frame=  120 fps=25" the
                // '=' is at index 5, reading starts at 6, the next 'f' begins "fps", and the
                // trimmed text "120" becomes 120.
                bool result = false;
                number = 0;

                if (line.StartsWith("frame="))
                {
                    int posequalsign = line.IndexOf('=');
                    if (posequalsign > -1)
                    {
                        posequalsign += 1;
                        int posfframeend = line.IndexOf('f', posequalsign);
                        if (posfframeend > -1)
                        {
                            string only_real = line.Substring(posequalsign, (posfframeend - posequalsign));
                            if (!string.IsNullOrEmpty(only_real))
                            {
                                // Convert.ToInt32 throws if the text between '=' and 'f' is not a
                                // number.
                                number = Convert.ToInt32(only_real.Trim());
                                result = true;
                            }
                        }
                    }
                }

                return result;

            }


            /// <summary>
            /// Live ffmpeg process and the writer over its standard input during a stream build;
            /// both are set by _BeginStreamBuild and closed by StreamBuildComplete.
            /// </summary>
            Process _ffmpeg_process = null;
            BinaryWriter _bw = null;


            /// <summary>
            /// Starts the ffmpeg process that reads image data from its standard input.
            /// </summary>
            /// <returns>true if the process was started</returns>
            private bool _BeginStreamBuild()
            {
                bool result = false;

                // The path is kept in a field, not a local, so it outlives this call.
                if (FFMPEGResource.ExtractFFMPEG(out _ffmpeg_exe_path))
                {
                    try
                    {
                        // Created before the process starts so StreamBuildComplete always has an
                        // event to wait on, even before the reader thread signals.
                        this._auto_reset_error = new AutoResetEvent(false);  

                        _ffmpeg_process = new Process();
                        _ffmpeg_process.StartInfo.FileName = _ffmpeg_exe_path;

                        if (this.Codec == VideoBuilderCodec.H264)
                        {
                            // -r before -i sets the input frame rate; image2pipe with mjpeg makes
                            // ffmpeg split the piped bytes into consecutive JPEG images; -an
                            // writes no audio track.
                            _ffmpeg_process.StartInfo.Arguments = " -r " + this.FrameRate.ToString()
                                + " -f image2pipe -vcodec mjpeg -i pipe: -an -vcodec libx264"
                                + (this.BitRate > 0 ? " -b " + this.BitRate.ToString() : string.Empty)
                                + (this.OutputSize.Width > 0 ? " -s " + this.OutputSize.Width.ToString() + "x" + this.OutputSize.Height.ToString() : string.Empty)
                                + " \"" + this.VideoOutputFile + "\"";

                        }
                        else
                        {

                            #region fix quailty when bitrate is zero/disabled

                            // With no target bit rate the MPEG4 encoder is held at a fixed quality
                            // of 2, and the caller's quality properties are overwritten with that
                            // value.
                            if (this.BitRate < 1)
                            {
                                this.QualityMinimum = 2;
                                this.QualityMaximum = 2;
                            }

                            #endregion


                            // Either -b or the -qmin/-qmax pair is passed, never both, since
                            // exactly one of BitRate > 0 and BitRate < 1 is true.
                            _ffmpeg_process.StartInfo.Arguments = " -r " + this.FrameRate.ToString()
                                + " -f image2pipe -vcodec mjpeg"
                                + " -i pipe: -an -vcodec mpeg4"
                                + (this.BitRate > 0 ? " -b " + this.BitRate.ToString() : string.Empty)
                                + (this.BitRate <1 ? " -qmin " + this.QualityMinimum.ToString()  + " -qmax " + this.QualityMaximum.ToString() : string.Empty)
                                + (this.OutputSize.Width > 0 ? " -s " + this.OutputSize.Width.ToString() + "x" + this.OutputSize.Height.ToString() : string.Empty)
                                + " \"" + this.VideoOutputFile + "\"";


                        }

                        // Stored so callers can inspect the exact arguments used.
                        this.FFMPEGCommandLine = _ffmpeg_process.StartInfo.Arguments;

                        _ffmpeg_process.EnableRaisingEvents = false;
                        _ffmpeg_process.StartInfo.UseShellExecute = false;
                        _ffmpeg_process.StartInfo.CreateNoWindow = true;
                        _ffmpeg_process.StartInfo.RedirectStandardInput = true;
                        _ffmpeg_process.StartInfo.RedirectStandardError = true;

                        result = _ffmpeg_process.Start();


                        if (result)
                        {
                            StreamReader sr = _ffmpeg_process.StandardError;
                            // Frames are written as raw bytes straight to ffmpeg's stdin stream.
                            this._bw = new BinaryWriter(this._ffmpeg_process.StandardInput.BaseStream);

                            // stderr is drained on a pool thread while the caller writes frames,
                            // and that thread records the result StreamBuildComplete later
                            // returns.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(_StreamBuildReadERROR), sr);

                            // Counts frames written in this build; the reader thread compares it
                            // with ffmpeg's last frame number.
                            this._auto_reset_data_framecount = 0;
                        }
                        else
                        {
                            this.ErrorMessage = "Failed to start ffmpeg.exe process";
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while building or starting the process leaves result false
                        // and stores the exception message.
                        this.ErrorMessage = e.Message;
                    }
                }
                else
                {
                    this.ErrorMessage = "Failed to create ffmpeg.exe instance.";
                }

                return result;
            }

            /// <summary>
            /// Writes one complete JPEG image to ffmpeg and returns the running frame count; it
            /// returns false if the write fails, including when no stream build has started and _bw
            /// is null.
            /// </summary>
            public bool StreamBuildImagesAdd(byte[] image_data, out int frame_count)
            {
                bool result = false;

                try
                {
                    this._bw.Write(image_data);
                    // Flushing pushes each image to the pipe at once rather than leaving it
                    // buffered in the writer.
                    this._bw.Flush();
                    result = true;
                    // Counted only after a successful write, so failed writes do not raise the
                    // count the final check expects.
                    this._auto_reset_data_framecount += 1;

                }
                catch (Exception)
                {
                    result = false;
                }

                frame_count = this._auto_reset_data_framecount;

                return result;
            }

            /// <summary>
            /// Must follow BeginStreamBuild and the image writes; it returns true when ffmpeg's
            /// last reported frame equals the number of images written, and sets message to
            /// ffmpeg's stderr text.
            /// </summary>
            public bool StreamBuildComplete(out string message)
            {
                //Close the output stream
                this._bw.Close();

                // Process.Close frees this object's resources without killing ffmpeg, which goes
                // on encoding the input it has received.
                this._ffmpeg_process.Close();

                // Waits up to 10000 ms for the reader thread; on timeout the result and message
                // keep whatever values they held before.
                _auto_reset_error.WaitOne(10000);
                bool result = this._auto_reset_data_result;

            
                message = this._auto_reset_data_string;


                return result;
            }


            /// <summary>
            /// Signalled by the reader thread once the result and log fields are written, so
            /// StreamBuildComplete reads them only afterwards.
            /// </summary>
            AutoResetEvent _auto_reset_error = null;
            int _auto_reset_data_framecount = 0;
            string _auto_reset_data_string = string.Empty;
            bool _auto_reset_data_result = false;
            string _ffmpeg_exe_path = string.Empty;


            /// <summary>
            /// Runs on a pool thread for one stream build, collecting ffmpeg's stderr and tracking
            /// its last "frame=" value until the stream ends.
            /// </summary>
            private void _StreamBuildReadERROR(object state)
            {

                
                string templogStream = string.Empty;



                // Keeps only the most recent frame number, since ffmpeg reports a rising count.
                int last_logged_frame_number_logged = 0;
                StreamReader sr = (StreamReader)state;

                do
                {
                    string line = sr.ReadLine();
                    templogStream += line + Environment.NewLine;


                    int framenumber=0;
                    if (ParseFrameNumber(line, out framenumber))
                    {
                        last_logged_frame_number_logged = framenumber;
                    }


                } while (!sr.EndOfStream);

                this._auto_reset_data_string = templogStream;
                // e.g. 250 images written and a last line of frame=250 gives true; a last frame of
                // 248 gives false.
                if (last_logged_frame_number_logged == this._auto_reset_data_framecount)
                {
                    this._auto_reset_data_result = true;
                }
                else
                {
                    this._auto_reset_data_result = false;
                }
                // Set after all the result fields are written, so the waiting thread sees final
                // values.
                this._auto_reset_error.Set();


                
            }



            /// <summary>
            /// Gets the number of jpeg files in the specified path.
            /// </summary>
            /// <param name="path"></param>
            /// <returns></returns>
            private int GetFrameCount(string path)
            {
                // Starts as an empty array so a missing or unreadable folder gives zero frames
                // instead of throwing.
                string[] files = new string[0];
                try
                {
                    files = Directory.GetFiles(path, "*.jpg");
                }
                catch (Exception) { }


                return files.Length;

            }




        }
    

}
