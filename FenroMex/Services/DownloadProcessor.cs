using System;
using System.IO;

namespace FenroMex.Services
{
    /// <summary>
    /// Process the HTTP header into reliable metadata.
    /// 
    /// Both the headers Content-Type and Content-Disposition are used to gather 
    /// information about the downloaded content.
    /// </summary>
    public static class DownloadProcessor
    {

        public static void Process(Content content, uint ResponseCode, string ResponseHeaders)
        {

            Log.Add(string.Format("HeaderProcessor.Process - ResponseCode={0}", ResponseCode));
            Log.Add(string.Format("HeaderProcessor.Process - ResponseHeaders={0}", ResponseHeaders));

            content.ResponseCode = ResponseCode;

            // Reset so that a response with no Content-Type header leaves null here instead of a
            // value from a previous response.
            content.ContentType = null;

            // The URL is the fallback name when no Content-Disposition file name is found.
            string filename = content.URL;

            if (ResponseHeaders != null)
            {

                using (StringReader headerStream = new StringReader(ResponseHeaders))
                {

                    string line;

                    // Headers are read in order, so a later Content-Type or Content-Disposition
                    // line overwrites an earlier one.
                    while ((line = headerStream.ReadLine()) != null)
                    {

                        if (line.StartsWith("Content-Type:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            content.ContentType = line.Split(':')[1].Trim();
                        }
                        else if (line.StartsWith("Content-Disposition", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string extractedFilename = ExtractFilenameFromCDHeader(line);

                            if (!string.IsNullOrEmpty(extractedFilename))
                            {
                                // Sanitize filename from CD to prevent path traversal and injection
                                extractedFilename = PathSanitizer.SanitizeFilename(extractedFilename, ' ');
                                
                                content.OriginalFilename = extractedFilename;

                                filename = extractedFilename;
                            }
                        }
                    }
                }
            }

            Log.Add(string.Format("DLCallback.OnReponse - filename={0}", filename));

            if (content.ContentType == null)
            {
                Log.Add("DLCallback.OnReponse - _Content.ContentType = NULL");
            }
            else
            {
                Log.Add(string.Format("DLCallback.OnReponse - _Content.ContentType = {0}", content.ContentType));
            }

            // The extension and kind are derived from the final name together with the declared
            // type.
            content.ContentTypeInfo = ContentAnalyzer.GetContentTypeInfo(filename, content.ContentType, out string ext);
            content.Ext = ext;
        }

        // Examples in the wild (here filename may not be uppercased):
        // content-disposition: attachment; filename="output.1536.1.4326.pdf"; filename*=UTF-8''output.1536.1.4326.pdf
        private static string ExtractFilenameFromCDHeader(string header)
        {
            // First we look for the modern filename* which indicates the
            // proper filename with special characters in it in unicode/utf8.
            int idx = header.IndexOf("filename*=UTF-8''",
                StringComparison.InvariantCultureIgnoreCase);

            // The extended filename* form takes precedence over plain filename=, and the value is
            // taken up to the next parameter with surrounding quotes trimmed.
            if (idx >= 0)
            {
                // if we found filename* use it + unescape string
                return Uri.UnescapeDataString(
                    header.Substring(idx + "filename*=UTF-8''".Length).Split(';')[0]
                    .Trim().Trim('\"'));
            }
            
            // Reached only when no filename* form was found.
            idx = header.IndexOf("filename=", 
                StringComparison.InvariantCultureIgnoreCase);

            if (idx >= 0)
            {
                var fn = header.Substring(idx + "filename=".Length);
                // A quoted value ends at its closing quote, a plain one at the next parameter.
                fn = fn.StartsWith("\"") ? fn.Substring(1).Split('\"')[0] : fn.Split(';')[0].Trim();

				// Turns the characters back into bytes in the system code page and decodes them as
				// UTF-8, so a UTF-8 name that was read as code-page text comes out as the intended
				// characters.
				var b = System.Text.Encoding.Default.GetBytes(fn);        
                fn = System.Text.Encoding.UTF8.GetString(b);

                // Remove possible %xx such as x.pdf%22.png
                try
                {
                    // A malformed escape makes UnescapeDataString throw; the name is then kept as
                    // decoded so far rather than failing the download.
                    fn = Uri.UnescapeDataString(fn);                    
                } catch {
                }

                return fn;
            }

            return null;
        }

    }
}
