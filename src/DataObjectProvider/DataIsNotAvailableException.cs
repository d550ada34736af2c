namespace FTM.Data.DF.DataObjectProvider
{
    // This exception is thrown When the data doesn’t exists or cannot be loaded. Example: 
    // missing connection/storage to pedigree for cloud repositiories.
    public class DataIsNotAvailableException : System.Exception
    {

        public DataIsNotAvailableException()
        {
        }

        public DataIsNotAvailableException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keep the inner exception: IsDiskFullError reads it to detect a full disk.
        /// </summary>
        public DataIsNotAvailableException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
