/*
 * Sends one queued message from inside SQL Server over the context connection. SendMail reads the
 * MailRequest row and resolves the server, port and SSL flag through GetVar. It then loads the
 * body and the attachments into in-memory streams and hands them to a Sender, which builds and
 * sends the MailMessage. Sender records failures in its Error field instead of throwing. SendMail
 * writes that text to MailRequest.LastError and returns it through its out parameter, and
 * exceptions raised outside the send take the same path, so failures reach the caller as text
 * rather than as a SQL error.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;
using System.IO;
using System.ComponentModel;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using System.Data.OleDb;


public class SMTPSender
{
    /// <summary>
    /// Registry key names passed to GetVar. GetVar matches them exactly for the default value and
    /// also as a name suffix for the per-employee value.
    /// </summary>
    public const string SendSMTP = "Send\\SMTP\\Server";
    public const string SendSMTPPort = "Send\\SMTP\\Port";
    public const string SendSMTPUseSSL = "Send\\SMTP\\UseSSL";

	/// <summary>
	/// MailPTR selects the MailRequest row. User and Pwd become SMTP credentials when they are not
	/// null. On return, error is null after a successful send and otherwise holds the failure text.
	/// </summary>
	[Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read, IsDeterministic = true, IsPrecise = false, Name = "SendMail", SystemDataAccess = SystemDataAccessKind.None)]
    public static void SendMail(Int64 MailPTR, SqlString User, SqlString Pwd, out SqlString error)
    {
        error = null;
        try
        {
            // Created before the reads so that its Error field can still be checked after the
            // connection block closes.
            Sender sender = new Sender(MailPTR);
            Int64 BodyPTR = 0;
            string Subject=null, _To=null;
            string From=null;
            Int64 OwnerID=0;
            // The context connection runs inside the calling session, so these reads see the
            // caller's data.
            using (SqlConnection connection = new SqlConnection("context connection=true"))
            {
                connection.Open();
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    SqlParameter par = (SqlParameter)InitParameter(cmd, "PTR", DbType.Int64);
                    cmd.Parameters.Add(par);
                    par.Value = MailPTR;
                    cmd.CommandText = @"SELECT [SUBJECT], [TO], [BODY_PTR], [OWNER_PTR], [FRM] FROM MailRequest WHERE PTR=@PTR";
                    using (IDataReader dataReader = cmd.ExecuteReader())
                    {
                        // With no matching row there is nothing to mark, so the message is only
                        // returned to the caller and no LastError is written.
                        if (!dataReader.Read())
                        {
                            error = "Message absent or has been already sent";
                            return;
                        }
                        // These typed getters throw on a NULL column, so a NULL subject,
                        // recipient, body reference, owner or sender goes to the outer catch.
                        Subject = dataReader.GetString(0);
                        _To = dataReader.GetString(1);
                        BodyPTR = dataReader.GetInt64(2);
                        OwnerID = dataReader.GetInt64(3);
                        From = dataReader.GetString(4);
                    }
                }

                // GetVar tries the owner's own value first, then the default value, then the key's
                // NullDefinition. It returns null when the key does not exist.
                sender.Host = GetVar(SMTPSender.SendSMTP, OwnerID, connection);
                {
                    string sPort = GetVar(SMTPSender.SendSMTPPort, OwnerID, connection);
                    // A missing or empty port means 25. A non-numeric value throws
                    // FormatException, which the outer catch stores as the error.
                    if (string.IsNullOrEmpty(sPort))
                        sender.Port = 25;
                    else
                        sender.Port = Int32.Parse(sPort);
                    {
                        string sSSL = GetVar(SMTPSender.SendSMTPUseSSL, OwnerID, connection);
                        // Only a case-insensitive "true" turns SSL on. Any other text, such as "1"
                        // or "yes", leaves it off.
                        if (!string.IsNullOrEmpty(sSSL) && sSSL.ToLower() == Boolean.TrueString.ToLower())
                            sender.ssl = true;
                        else
                            sender.ssl = false;
                        // Credentials come only from the arguments, never from the registry
                        // tables.
                        if (!Pwd.IsNull)
                            sender.Pwd = Pwd.Value;
                        if (!User.IsNull)
                            sender.User = User.Value;
                        {
                            string sBody = null;//из БД
                            using (SqlCommand cmd = connection.CreateCommand())
                            {
                                SqlParameter par = (SqlParameter)InitParameter(cmd, "PTR", DbType.Int64);
                                cmd.Parameters.Add(par);
                                par.Value = BodyPTR;
                                cmd.CommandText = @"SELECT [DATA] FROM [BODY] WHERE PTR=@PTR";
                                using (IDataReader dataReader = cmd.ExecuteReader())
                                {
                                    // Only the first BODY row is used. GetString reads DATA as
                                    // bytes and decodes it as text. If no row matches, sBody stays
                                    // null.
                                    if (dataReader.Read())
                                        sBody = GetString(dataReader, 0);
                                }
                            }

                            {
                                // Each pair holds an attachment's bytes and its stored name. Every
                                // attachment is fully loaded into memory before sending.
                                List<KeyValuePair<Stream, string>> files = new List<KeyValuePair<Stream, string>>();
                                using (SqlCommand cmd = connection.CreateCommand())
                                {
                                    SqlParameter par = (SqlParameter)InitParameter(cmd, "MAIL_PTR", DbType.Int64);
                                    cmd.Parameters.Add(par);
                                    par.Value = MailPTR;
                                    cmd.CommandText = @"SELECT [DATA], [NAME] FROM [ATTACHMENT] WHERE MAIL_PTR=@MAIL_PTR";
                                    using (IDataReader dataReader = cmd.ExecuteReader())
                                    {
                                        while (dataReader.Read())
                                        {
                                            // ReadDataToStream returns null when DATA holds no
                                            // bytes, and the pair is still added.
                                            Stream file = ReadDataToStream(dataReader, 0);
                                            string attachmentName = dataReader.GetString(1);
                                            files.Add(new KeyValuePair<Stream, string>(file, attachmentName));
                                        }
                                    }
                                }
                                // SendProc does not throw; its outcome is in sender.Error. The
                                // call runs inside the using block, so the connection stays open
                                // during the SMTP exchange.
                                sender.SendProc(sBody, Subject, From, _To, files);
                            }



                        }
                    }
                }
            }
            // SendProc resets Error to an empty string, so an empty value means success. A failure
            // to record the error is swallowed so that the send error is still returned.
            if (!string.IsNullOrEmpty(sender.Error))
            {
                try
                {
                    UpdateMailError(MailPTR, sender.Error);
                }
                catch
                { ;}
            }
            if (!string.IsNullOrEmpty(sender.Error))
            {
                error = sender.Error;
            }
        }
        catch(Exception E)
        {
            // The inner exception's message is preferred, because wrapping exceptions often carry
            // only a generic message.
            string s = E.Message;
            if (E.InnerException != null)
                s = E.InnerException.Message;
            try
            {
                UpdateMailError(MailPTR, s);
            }
            catch
            { ;}
            error = new System.Data.SqlTypes.SqlString(s);
        }
	}

    /// <summary>
    /// Opens its own context connection and changes only LastError, so the request stays queued
    /// with its body and attachments.
    /// </summary>
    private static void UpdateMailError(Int64 MailID, string Error)
    {
        using (SqlConnection connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            using (SqlCommand cmd = connection.CreateCommand())
            {
                SqlParameter par = (SqlParameter)InitParameter(cmd, "LastError", DbType.String);
                cmd.Parameters.Add(par);
                par.Value = Error;
                par = (SqlParameter)InitParameter(cmd, "PTR", DbType.Int64);
                cmd.Parameters.Add(par);
                par.Value = MailID;
                cmd.CommandText = @"UPDATE MailRequest SET LastError=@LastError WHERE PTR=@PTR";
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// The order matters. BODY_PTR is looked up through MailRequest, so the body must be deleted
    /// before the MailRequest row is removed.
    /// </summary>
    private static void DeleteMail(Int64 MailID)
    {
        using (SqlConnection connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            using (SqlCommand cmd = connection.CreateCommand())
            {
                SqlParameter par = (SqlParameter)InitParameter(cmd, "PTR", DbType.Int64);
                cmd.Parameters.Add(par);
                par.Value = MailID;

                cmd.CommandText = @"DELETE FROM ATTACHMENT WHERE MAIL_PTR=@PTR";
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"DELETE FROM BODY WHERE PTR=(SELECT BODY_PTR FROM MailRequest WHERE PTR=@PTR)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"DELETE FROM MailRequest WHERE PTR=@PTR";
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Makes two key lookups. The exact name gives the key for the default value plus the
    /// NullDefinition fallback, and the name as a suffix gives the key for the employee's own
    /// value. Example for the port key: an employee row with "587" returns "587". Without it, a row
    /// with a NULL EMPLOYEE_PTR and "25" returns "25". Without either, NullDefinition is returned.
    /// </summary>
    private static string GetVar(string Name, Int64 EmplID, SqlConnection connection)
    {
        string def = null;//определение по умолчанию
        Int64 VarKeyPTR = -1;
        Int64 VarKeyPTR1 = -1;

        // получение ключа переменной
        using (SqlCommand cmd = connection.CreateCommand())
        {
            SqlParameter par = (SqlParameter)InitParameter(cmd, "NAME", DbType.String);
            cmd.Parameters.Add(par);
            par.Value = Name;
            // NullDefinition is read with GetString, which throws if that column is NULL.
            cmd.CommandText = @"SELECT [PTR], [NullDefinition] FROM [RegistryKey]WHERE [NAME] = @NAME";

            using (IDataReader dataReader = cmd.ExecuteReader())
            {
                if (dataReader.Read())
                {
                    VarKeyPTR = dataReader.GetInt64(0);
                    def = dataReader.GetString(1);
                }
            }

            // The name is used as a LIKE pattern, so any '%', '_' or '[' in it would act as a
            // wildcard. When several keys end with the name, the first row returned wins.
            cmd.CommandText = @"SELECT [PTR], [NullDefinition] FROM [RegistryKey]WHERE [NAME] LIKE @NAME";
            par.Value ='%' + Name;
            using (IDataReader dataReader = cmd.ExecuteReader())
            {
                if (dataReader.Read())
                {
                    VarKeyPTR1 = dataReader.GetInt64(0);

                }
            }
        }
        // Neither key exists, so the callers fall back to their built-in behaviour: port 25 and no
        // SSL.
        if (VarKeyPTR1 < 0 && VarKeyPTR < 0)
        {
            return null;
        }
        else
            if (VarKeyPTR1 >= 0)
            {
            // определение назначение, если пользователя не указал
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    SqlParameter par = (SqlParameter)InitParameter(cmd, "KEY_PTR", DbType.Int64);
                    cmd.Parameters.Add(par);
                    par.Value = VarKeyPTR1;
                    par = (SqlParameter)InitParameter(cmd, "EMPLOYEE_PTR", DbType.Int64);
                    cmd.Parameters.Add(par);
                    par.Value = EmplID;
                    cmd.CommandText = @"SELECT [VALUE] FROM [RegistryValue] WHERE [EMPLOYEE_PTR]=@EMPLOYEE_PTR AND [KEY_PTR]=@KEY_PTR";
                    object val = cmd.ExecuteScalar();
                // NULL and empty values count as absent, and resolution moves on to the default
                // value.
                if (val != null && val != DBNull.Value && val.ToString() != string.Empty)
                {
                    return val.ToString();
                }
                }
            }

        {// определение назначение "по умолчанию"
            // Reached when there is no suffix key or when the employee has no usable value.
            if (VarKeyPTR >= 0)
            {
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    SqlParameter par = (SqlParameter)InitParameter(cmd, "KEY_PTR", DbType.Int64);
                    cmd.Parameters.Add(par);
                    par.Value = VarKeyPTR;
                    cmd.CommandText = @"SELECT [VALUE] FROM [RegistryValue] WHERE [EMPLOYEE_PTR] IS NULL AND [KEY_PTR]=@KEY_PTR";

                    object val = cmd.ExecuteScalar();
                    if (val != null && val != DBNull.Value && val.ToString() != string.Empty)
                    {
                        return val.ToString();
                    }
                }
            }
            // Returned when the exact key has no default value. It is null when the exact key was
            // not found.
            return def;
        }
    }

    /// <summary>
    /// Returns null when the column holds no bytes. The temporary stream is disposed even when
    /// decoding throws.
    /// </summary>
    static string GetString(IDataRecord dataRecord, int i)
    {
        Stream file = ReadDataToStream(dataRecord, i);
        if (file == null)
            return null;
        try
        {
            return GetString(file);
        }
        finally
        {
            file.Dispose();
        }

    }
    static string GetString(Stream stream)
    {
        if (stream == null)
            return null;
        // The stream is rewound before reading. StreamReader decodes as UTF-8 unless a byte order
        // mark names another encoding.
        stream.Position = 0;
        StreamReader rdr = new StreamReader(stream);
        string result = rdr.ReadToEnd();
        return result;
    }
    /// <summary>
    /// Splits Str at the last ADelim, returns the tail and leaves the head in Str. Example:
    /// "report_123" returns "123" and leaves "report". With no delimiter, the whole string is
    /// returned and Str becomes "". Null or empty input is returned unchanged.
    /// </summary>
    static string LastCuttStr(ref string Str, string ADelim)
    {
        if (string.IsNullOrEmpty(Str))
            return Str;
        int p = Str.LastIndexOf(ADelim);
        if (p < 0)
        {
            string results = Str;
            Str = "";
            return results;
        };
        string result = Str.Substring(p + ADelim.Length);
        Str = Str.Substring(0, p);
        return result;
    }
    /// <summary>
    /// Copies a binary column in 10240-byte chunks into a MemoryStream and rewinds it. It returns
    /// null when the first chunk is empty.
    /// </summary>
    static Stream ReadDataToStream(IDataRecord dataRecord, int i)
    {
        Stream res = new MemoryStream();
        BinaryWriter w;
        const int bufferSize = 10240;
        byte[] buffer = new byte[bufferSize];
        long retCount;
        Int64 startIndex = 0;

        w = new BinaryWriter(res);

        startIndex = 0;
        retCount = dataRecord.GetBytes(i, startIndex, null, 0, bufferSize);
        retCount = dataRecord.GetBytes(i, startIndex, buffer, 0, bufferSize);
        if (retCount == 0)
            return null;
        // A full chunk means more may follow. Example: 25000 bytes give two full chunks of 10240
        // bytes, then a final read of 4520 bytes written at the end. For exactly 10240 bytes, the
        // next read returns 0 and nothing more is written.
        while (retCount == bufferSize)
        {
            w.Write(buffer);
            w.Flush();
            startIndex += bufferSize;
            retCount = dataRecord.GetBytes(i, startIndex, buffer, 0, bufferSize);
        }
        w.Write(buffer, 0, (int)retCount);
        res.Seek(0, SeekOrigin.Begin);
        return res;
    }

    /// <summary>
    /// Adds '@' so the name matches the placeholder in the SQL text. The value starts as null, and
    /// callers set it after adding the parameter.
    /// </summary>
    internal static IDbDataParameter InitParameter(IDbCommand cmd, string parameterName, DbType dbType)
    {
        IDbDataParameter par = cmd.CreateParameter();
        InitParameter(par, string.Concat('@', parameterName), dbType, 0, ParameterDirection.Input, 0, 0, parameterName, DataRowVersion.Default, false, null);
        return par;
    }
    /// <summary>
    /// The OleDb branch applies only to OleDbParameter instances. The callers here pass parameters
    /// from SqlCommand.
    /// </summary>
    private static void InitParameter(IDbDataParameter par, string parameterName, DbType dbType, int size, ParameterDirection direction, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, bool sourceColumnNullMapping, object value)
    {
        par.ParameterName = parameterName;

        par.DbType = dbType;
        par.Size = size;
        par.Direction = direction;
        par.SourceColumn = sourceColumn;
        par.SourceVersion = sourceVersion;
        DbParameter dbPar = par as DbParameter;
        if (dbPar != null)
            dbPar.SourceColumnNullMapping = sourceColumnNullMapping;
        par.Value = value;
        if (par != null)
        {
            par.Scale = scale;
            par.Precision = precision;
        }
        if (dbType == DbType.DateTime)
        {
            OleDbParameter oleDbPar = par as OleDbParameter;
            if (oleDbPar != null)
                oleDbPar.OleDbType = OleDbType.Date;
        }
    }

    /// <summary>
    /// SendMail fills these settings in before calling SendProc. Error carries the result back.
    /// </summary>
    private class Sender
    {
        Int64 MailID;
        internal string Host;
        internal string User;
        internal string Pwd;
        internal int Port;
        internal bool ssl;
        internal string Error;
        public Sender(Int64 MailID)
        {
            this.MailID = MailID;
        }

        internal void SendProc(string Body, string Subject, string From, string To, List<KeyValuePair<Stream, string>> files)
        {
            // An empty string marks success for the caller's IsNullOrEmpty check.
            Error = "";
            SmtpClient smtpClient = null;
            try
            {
                using (MailMessage message = new MailMessage())
                {
                    message.IsBodyHtml = true;

                    // Add accepts a comma-separated list of addresses. A malformed address throws
                    // FormatException, which the general catch below records.
                    message.To.Add(To);
                    
                    if (!string.IsNullOrEmpty(From))
                    {
                        MailAddress fromMailAddress = new MailAddress(From);
                        message.From = fromMailAddress;
                    }



                    message.Subject = Subject;
                    message.Body = Body;//html;


                    smtpClient = new SmtpClient(Host, Port);
                    smtpClient.SendCompleted += new SendCompletedEventHandler(smtpClient_SendCompleted);


                    // Without a user name, the client authenticates with the credentials of the
                    // account the code runs under.
                    if (!string.IsNullOrEmpty(User))
                    {
                        NetworkCredential loginInfo = new NetworkCredential(User, Pwd);
                        smtpClient.Credentials = loginInfo;
                    }
                    else
                    {
                        smtpClient.UseDefaultCredentials = true; 
                    }

                    int BodyLength = Body == null ? 0 : Body.Length;

                    // A trailing "_number" is removed from stored names. Example:
                    // "invoice.pdf_12345" is sent as "invoice.pdf". For "my_file.pdf" the tail
                    // "file.pdf" is not numeric, so the full name is kept. An empty name becomes
                    // the current time as text.
                    if (files != null)
                    {
                        for (int i = 0; i < files.Count; i++)
                        {
                            KeyValuePair<Stream, string> file = files[i];
                            string attachmentName = file.Value;
                            if (attachmentName != null)
                            {
                                string Cutt = LastCuttStr(ref attachmentName, "_");
                                long Date;
                                if (long.TryParse(Cutt, out Date) == false)
                                {
                                    attachmentName = file.Value;
                                }
                            }
                            if (string.IsNullOrEmpty(attachmentName))
                                attachmentName = DateTime.Now.ToString();
                            Attachment attachment = new Attachment(file.Key, attachmentName);
                            message.Attachments.Add(attachment);
                            // The Content-ID is the stored name, so the HTML body can reference
                            // this attachment through a cid: link.
                            if (file.Value != null)
                            {
                                attachment.ContentId = file.Value;

                            }
                        }
                    }
                    smtpClient.EnableSsl = ssl;
                    // Send is synchronous and throws on failure, which the catches below turn into
                    // Error text.
                    smtpClient.Send(message);
                }

            }
            catch (SmtpFailedRecipientsException ex)
            {
                // Appends one line per recipient the server rejected.
                for (int i = 0; i < ex.InnerExceptions.Length; i++)
                {
                    Error += "Failed to deliver message to " + ex.InnerExceptions[i].FailedRecipient;
                }
            }
            catch (SmtpException ex)
            {
                // The status code, message and stack trace all end up in LastError.
                Error = "E-MAIL FAILED: code = " + ex.StatusCode.ToString() + System.Environment.NewLine + ex.Message;
                Error = Error + System.Environment.NewLine + ex.StackTrace;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                Error = Error + System.Environment.NewLine + ex.StackTrace;
            }
            finally
            {
                if (smtpClient != null)
                    smtpClient.Dispose();
            }
        }
        /// <summary>
        /// Writes the completion error to LastError for sends that report through this event.
        /// </summary>
        private void smtpClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Error.ToString()))
            {
                Error = "SendCompleted FAILED: " + e.Error.ToString();
                UpdateMailError(MailID, Error);
            }
        }
    }
}
