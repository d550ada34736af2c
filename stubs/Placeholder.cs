namespace FTM.Shared { }
