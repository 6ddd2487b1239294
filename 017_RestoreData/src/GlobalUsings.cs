// The job, device and VHD model and the mediator interfaces are compiled from 007's files.
global using BackupSettings.DataAccess;
global using BackupSettings.Model;
global using BackupSettings.TreeBrowser;
global using BackupSettings.TreeBrowser.Controllers;
global using Mediator = RestoreData.TreeBrowser.Mediator;
