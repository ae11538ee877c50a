/*
 * Builds the program's file and folder paths on first use and caches each one in a private static
 * field, so later reads return the same string. Almost every path is PATH_START_FOLDER, which is
 * the entry assembly's directory or the current directory, joined to a fixed name with a
 * backslash. Folder getters create the folder when they first build the path, while file-path
 * getters only build the string. PATH_TIME is the one value rebuilt on every call, and
 * PATH_LEIDIAN_BACKUP_FOLDER nests under PATH_SETTING_FOLDER, so reading it first creates the
 * Setting folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace Unique.Macro.Util.Path
{
    public class UniquePath
    {
        /// <summary>
        /// Each cache field below stays null until its getter runs, and the getters rebuild any
        /// field that is null or whitespace.
        /// </summary>
        private static string path_pixeldata = null;
        private static string path_pixelmydata = null;
        private static string path_macro_dll = null;

        public static string PATH_PIXEL_DATA
        {
            get
            {
                if (string.IsNullOrWhiteSpace(path_pixeldata))
                    path_pixeldata = string.Format("{0}\\{1}", PATH_START_FOLDER, "PixelData_7.txt");
                return path_pixeldata;
            }
        }

        //시작폴더 + PixelMyData(개인 픽셀데이터 최신)
        public static string PATH_PIXEL_MYDATA
        {
            get
            {
                if (string.IsNullOrWhiteSpace(path_pixelmydata))
                    path_pixelmydata = string.Format("{0}\\{1}", PATH_START_FOLDER, "PixelMyData.txt");
                return path_pixelmydata;
            }
        }

        //실행중인 파일의 파일명 뽑아오기
        private static string exeName = null;
        public static string EXE_FILENAME
        {
            get
            {
                if (string.IsNullOrWhiteSpace(exeName))
                    exeName = System.IO.Path.GetFileName(Assembly.GetEntryAssembly().Location);
                return exeName;
            }
        }

        //시작폴더 + MacroLibrary.dll의 전체경로
        public static string PATH_MACRO_DLL
        {
            get
            {
                if (string.IsNullOrWhiteSpace(path_macro_dll))
                    path_macro_dll = string.Format("{0}\\{1}", PATH_START_FOLDER, "MacroLibrary.dll");
                return path_macro_dll;
            }
        }


        private static string _path_image_save_folder = null;

        public static string PATH_IMAGE_SAVE_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_image_save_folder))
                {
                    _path_image_save_folder = string.Format("{0}\\{1}", PATH_START_FOLDER, "이미지 저장소");
                    // The existence check runs only when the path is first built. If the folder is
                    // deleted after that, later reads return the cached path without recreating
                    // it.
                    if (!Directory.Exists(_path_image_save_folder))
                        Directory.CreateDirectory(_path_image_save_folder);
                }
                return _path_image_save_folder;
            }
        }

        private static string _path_setting_folder = null;

        public static string PATH_SETTING_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_setting_folder))
                {
                    _path_setting_folder = string.Format("{0}\\{1}", PATH_START_FOLDER, "Setting");
                    if (!Directory.Exists(_path_setting_folder))
                        Directory.CreateDirectory(_path_setting_folder);
                }
                return _path_setting_folder;
            }
        }
        private static string _path_main_setting_folder = null;

        public static string PATH_MAIN_SETTING_FOLDER
        {
            get
            {
                return _path_main_setting_folder;
            }
        }

        private static string _path_client_setting_folder = null;

        public static string PATH_CLIENT_SETTING_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_client_setting_folder))
                {
                    // The parent folder is made first, then the nested Setting folder under it,
                    // which gives <start>\Unique 시스템\Setting.
                    string dir = System.IO.Path.Combine(PATH_START_FOLDER, "Unique 시스템");
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    _path_client_setting_folder = string.Format("{0}\\{1}", PATH_START_FOLDER, "Unique 시스템\\Setting");

                    if (!Directory.Exists(_path_client_setting_folder))
                        Directory.CreateDirectory(_path_client_setting_folder);
                }
                return _path_client_setting_folder;
            }
        }

        private static string _path_client_schedule_folder = null;

        public static string PATH_CLIENT_SCHEDULE_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_client_schedule_folder))
                {
                    // The scheduler, script, dungeon script and log folders below follow the same
                    // pattern: start folder plus a fixed name, created once when first built.
                    _path_client_schedule_folder = string.Format("{0}\\{1}", PATH_START_FOLDER, "스케줄러");
                    if (!Directory.Exists(_path_client_schedule_folder))
                        Directory.CreateDirectory(_path_client_schedule_folder);
                }
                return _path_client_schedule_folder;
            }
        }


        private static string _path_script = null;

        public static string PATH_SCRIPT
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_script))
                {
                    _path_script = string.Format("{0}\\{1}", PATH_START_FOLDER, "스크립트");
                    if (!Directory.Exists(_path_script))
                        Directory.CreateDirectory(_path_script);
                }
                return _path_script;
            }
        }

        private static string _path_던전script = null;

        public static string PATH_던전SCRIPT
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_던전script))
                {
                    _path_던전script = string.Format("{0}\\{1}", PATH_START_FOLDER, "던전스크립트");
                    if (!Directory.Exists(_path_던전script))
                    {
                        Directory.CreateDirectory(_path_던전script);
                    }
                }

                return _path_던전script;
            }
        }

        private static string _path_client_script_folder = null;

        public static string PATH_CLIENT_SCRIPT_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_client_script_folder))
                {
                    // This is the same parent folder PATH_CLIENT_SETTING_FOLDER uses, so whichever
                    // getter runs first creates it and the other finds it already present.
                    string dir = System.IO.Path.Combine(PATH_START_FOLDER, "Unique 시스템");
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // The result is <start>\Unique 시스템\Script, a sibling of the client Setting
                    // folder.
                    _path_client_script_folder = string.Format("{0}\\{1}", PATH_START_FOLDER, "Unique 시스템\\Script");

                    if (!Directory.Exists(_path_client_script_folder))
                        Directory.CreateDirectory(_path_client_script_folder);
                }
                return _path_client_script_folder;
            }
        }

        private static string _path_log_folder = null;

        public static string PATH_LOG_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_log_folder))
                {
                    _path_log_folder = string.Format("{0}\\{1}", PATH_START_FOLDER, "로그");
                    if (!Directory.Exists(_path_log_folder))
                        Directory.CreateDirectory(_path_log_folder);
                }
                return _path_log_folder;
            }
        }

        /// <summary>
        /// 시작 폴더
        /// </summary>
        private static string _startPath = null;

        public static string PATH_START_FOLDER
        {
            get
            {
                // Every start-relative path above reads this property, so its value fixes where
                // all of them point.
                if (string.IsNullOrWhiteSpace(_startPath))
                {
                    try
                    {
                        // The directory of the entry assembly's file is taken, so
                        // C:\Apps\Unique\Unique.exe gives C:\Apps\Unique.
                        _startPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    }
                    catch
                    {
                        // If reading the entry assembly's location throws for any reason, the
                        // process working directory is used instead, so paths then depend on where
                        // the program was launched from.
                        _startPath = Environment.CurrentDirectory;
                    }
                }
                return _startPath;
            }
        }

        /// <summary>
        /// 다운로드 폴더(상위폴더)
        /// </summary>
        private static string _downPath = null;

        public static string PATH_DOWNLOAD_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_downPath))
                {
                    // The folder sits beside the start folder, not inside it. For example,
                    // C:\Apps\Unique gives C:\Apps plus the fixed folder name.
                    _downPath = string.Format("{0}\\{1}", Directory.GetParent(PATH_START_FOLDER).ToString(), "오픈큐브");
                    if (!Directory.Exists(_downPath))
                        Directory.CreateDirectory(_downPath);
                }
                return _downPath;
            }
        }

        /// <summary>
        /// Nothing is cached here, so two reads in different seconds return different text.
        /// </summary>
        public static string PATH_TIME
        {
            get
            {
                // Uses a 24-hour clock, so 01:05 and 13:05 give different text, for example
                // 03-14_13-05-09.
                return DateTime.Now.ToString("MM-dd_HH-mm-ss");
            }
        }

        private static string _path_temp = null;

        public static string PATH_TEMP
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_temp))
                {
                    // GetTempPath returns the user's temp directory with a trailing separator,
                    // unlike the other folder paths here.
                    _path_temp = System.IO.Path.GetTempPath();
                    if (!Directory.Exists(_path_temp))
                        Directory.CreateDirectory(_path_temp);
                }
                return _path_temp;
            }
        }


        private static string _path_system = null;

        public static string PATH_SYSTEM
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_system))
                {
                    // This reads the Windows system directory; the existence check only creates it
                    // if the directory is absent.
                    _path_system = Environment.SystemDirectory;
                    if (!Directory.Exists(_path_system))
                        Directory.CreateDirectory(_path_system);
                }
                return _path_system;
            }
        }
        
        //시작 폴더 + 백업
        private static string _backupPath = null;

        public static string PATH_BACKUP_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_backupPath))
                {
                    // This is the backing cache for PATH_BACKUP_FOLDER, a direct child of the
                    // start folder.
                    _backupPath = string.Format("{0}\\{1}", PATH_START_FOLDER, "백업");
                    if (!Directory.Exists(_backupPath))
                        Directory.CreateDirectory(_backupPath);
                }
                return _backupPath;
            }
        }

        /// <summary>
        /// Despite its name, this field caches PATH_LEIDIAN_BACKUP_FOLDER, not PATH_BACKUP_FOLDER,
        /// which uses _backupPath.
        /// </summary>
        private static string _path_backup_folder = null;

        public static string PATH_LEIDIAN_BACKUP_FOLDER
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_path_backup_folder))
                {
                    // Because the base is PATH_SETTING_FOLDER, the first read creates
                    // <start>\Setting if needed, then the subfolder inside it.
                    _path_backup_folder = string.Format("{0}\\{1}", PATH_SETTING_FOLDER, "만일 전용");
                    if (!Directory.Exists(_path_backup_folder))
                        Directory.CreateDirectory(_path_backup_folder);
                }
                return _path_backup_folder;
            }
        }

        /// <summary>
        /// All members are static, so an instance has no state and reads go through the class name.
        /// </summary>
        public UniquePath()
        {

        }
    }
}
