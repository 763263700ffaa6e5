/*
 * Copies every Unity log message, plus the stack trace for exceptions, into log.txt under the
 * persistent data path while the component is enabled. InitLog adds it to the shared tools object
 * only when KConfig.logFile is set.
 */
using UnityEngine;
using System;
using System.IO;

public class KLogFile : MonoBehaviour {
    private FileStream f;
    private StreamWriter writer;
    private string logFilePath = Application.persistentDataPath + "/log.txt";

    public static void InitLog() {
        if (!KConfig.logFile) {
            return;
        }

        KClient.ToolsClient().AddMissingComponent<KLogFile>();
    }
    
    void OnEnable () {
        try {
            FileInfo fileInfo = new FileInfo(logFilePath);
            // A file over 10 MB (10 * 1024 * 1024 bytes) is emptied before appending, so the log
            // restarts instead of growing.
            if (fileInfo.Exists && fileInfo.Length > 10 * 1024 * 1024) {
                File.WriteAllText(logFilePath, string.Empty);
            }

            f = new FileStream(logFilePath, FileMode.Append);
            writer = new StreamWriter(f);
        } catch (Exception e) {
            KDebug.LogWarning(e);
            return;
        }
        // The callback is registered only after the file has opened.
        Application.RegisterLogCallback(HandleLog);
    }
    
    void OnDisable() {
        if (writer != null) {
            writer.Close();
            writer = null;
            f = null;
        }
        Application.RegisterLogCallback(null);
    }

    private void HandleLog(string msg, string stackTrace, LogType type){
        if (f != null && writer != null) {
            writer.WriteLine(msg);

            if (type == LogType.Exception){
                writer.WriteLine(stackTrace);
            }
            writer.Flush();
            f.Flush();
        }
    }
}
