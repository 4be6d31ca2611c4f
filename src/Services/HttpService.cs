namespace Migration.Core.Services
{
    public class HttpService : BaseService
    {
        private static readonly HttpClient Client = new();

        /// <summary>
        /// Downloads the URI into folder/fileName and returns the file's full path.
        /// </summary>
        public async Task<string> GetFile(string uri, string fileName, string folderPath)
        {
            var filePath = Path.Combine(new FileService().CreateFolder(folderPath, ""), fileName);
            using var response = await Client.GetAsync(uri);
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(filePath);
            await response.Content.CopyToAsync(file);
            return filePath;
        }

        public string CombineUriToString(string baseUri, string relativePath) => new Uri(new Uri(baseUri), relativePath).ToString();

        /// <summary>
        /// True when a GET answers with a success status; false on any other status or a failed connection.
        /// </summary>
        public async Task<bool> Warmup(string uri)
        {
            try
            {
                using var response = await Client.GetAsync(uri);
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }
    }
}
