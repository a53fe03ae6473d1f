using System;

namespace Nordalix.MicrosoftOffice.Interfaces
{
    interface IOfficeApplication : IDisposable
    {
        void OpenDocument(string fileName, bool readOnly, Action onClose = null);

        void PrintDocument(string fileName);

        /// <summary>
        /// Implement this to determine if products support opening of specified file type.
        /// </summary>
        bool CanOpenExtension(string extension);

        /// <summary>
        /// Implement to provide a means of opening a file, making changes to it and closing it.
        /// </summary>
        void DoReplacement(string fileName, Func<string, string> replacer);

        int OpenCount { get; }

        void CloseAllOpenDocuments(bool saveChanges = true);
    }
}
