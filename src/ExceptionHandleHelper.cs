/*
 * Turns an IOException into a domain exception: a disk-full exception when the disk-full check
 * matches, otherwise a connection-closed exception.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace CloudStorageService
{
  public static class ExceptionHandleHelper
  {
    public static Exception HandleIOException(IOException ioException)
    {
      if (IsDiskFull(ioException))
        return new DiskNotEnoughSpaceException(ioException);
      
      return new CloudConnectionClosedException(ioException);
    }

    private static bool IsDiskFull(Exception exception)
    {
      // Keeps only the low 16 bits of the HRESULT, the error code, and compares it with two fixed
      // codes.
      int hr = Marshal.GetHRForException(exception) & 0xFFFF;
      return hr == 112 || hr == 39;
    }
  }
}
