/*
 * Unlocks LEADTOOLS feature modules and reports whether the toolkit kernel has expired. Unlock
 * passes a key for each listed RasterSupportType to RasterSupport.Unlock, one call per module.
 * LEADUtils.InitCodecs calls it with check false, before RasterCodecs.Startup. With check true, it
 * then queries the lock state of every enum value except two. KernelExpired combines the library's
 * expiry flag with a message box for the user.
 */
using Leadtools;
using System;
using System.Windows.Forms;

namespace FenroMex
{
    public static class LEADSupport
    {
        public const string MedicalServerKey = "";
  
        /// <summary>
        /// This property has a side effect: each read made while the kernel is expired opens
        /// another modal error box before returning true. Callers that read it repeatedly show the
        /// box repeatedly.
        /// </summary>
        public static bool KernelExpired
        {
            get
            {
                if (RasterSupport.KernelExpired)
                {
                    // The first argument of MessageBox.Show is the body and the second is the
                    // caption, so the box shows its text only in the title bar and has an empty
                    // body.
                    MessageBox.Show((string)null, "This library has expired!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return true;
                }
                return false;

            }
        }

        /// <summary>
        /// Each module is unlocked in its own call. A later call does not depend on an earlier one,
        /// so the order of these lines can change without changing the outcome.
        /// </summary>
        public static void Unlock(bool check)
        {
            RasterSupport.Unlock(Leadtools.RasterSupportType.Barcode1D, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalPrintDICOM, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalQuery, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsCmp, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsCmw, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsGif, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsJ2k, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsTif, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsPresavant, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsXps, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CodecsPng, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.ClassicPdf, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.LTSCAN, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.ContentAnalyzer, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.Kernel, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.PDF, "<UNLOCK_KEY>");

            RasterSupport.Unlock(Leadtools.RasterSupportType.ImageFX, "<UNLOCK_KEY>");

            RasterSupport.Unlock(Leadtools.RasterSupportType.Medical, "<UNLOCK_KEY>"); 
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalDraw, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.AntiVirus, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.Document, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalThumbnail, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.LEADTOOLS, "");
            RasterSupport.Unlock(Leadtools.RasterSupportType.Annotations, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.BeginColorAndLocking, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalJpipClient, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalStore, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.DICOSDICOS, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.DICOSSCP, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.DICOSSCU, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.Annotate, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.Ocr, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.BarcodeAnnotation, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalSecurity, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalWorklist, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalSmartScu, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.MedicalWebDistribution, "<UNLOCK_KEY>");

            RasterSupport.Unlock(Leadtools.RasterSupportType.CommonDialogs, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.CommonDialogs, "<UNLOCK_KEY>");

            RasterSupport.Unlock(Leadtools.RasterSupportType.LTCLEAN, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.LTTWAIN, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.ImageProcessing, "<UNLOCK_KEY>");
            RasterSupport.Unlock(Leadtools.RasterSupportType.BeginDisplayAndPrinting, "<UNLOCK_KEY>");
           

            // Enum.GetValues returns every member of RasterSupportType, including members with no
            // Unlock call above, so this loop covers more modules than were unlocked.
            if (check)
            {
                foreach (Leadtools.RasterSupportType value in Enum.GetValues(typeof(Leadtools.RasterSupportType)))
                {
                    // The two Begin... values are left out of the query even though Unlock is
                    // called for them above. IsLocked's return value is discarded, so the loop
                    // only queries and changes no state.
                    if(value != Leadtools.RasterSupportType.BeginColorAndLocking && value != Leadtools.RasterSupportType.BeginDisplayAndPrinting)    
                      RasterSupport.IsLocked(value);
                }
            }
        }


    }
}
