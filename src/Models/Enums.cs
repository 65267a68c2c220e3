/*
 * Enumerations naming the connection mode, login method, remote protocol and transfer mode
 * choices.
 */
namespace ObnoTra.Models;

public enum ConnectionMode { Passive, Active }

public enum LoginMethod { Normal, Anonymous, Ask }

public enum Protocol { Ftp, FtpsExplicit, FtpsImplicit, Sftp, WebDav, Http, S3, AzureBlob, Dropbox, OneDrive, Box }

public enum TransferMode { Auto, Ascii, Binary }
