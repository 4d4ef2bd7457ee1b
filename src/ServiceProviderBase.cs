using System.Net;
using System.Security.Authentication;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace templates;

/// <summary>
/// Базовый класс обращения к серверной части
/// </summary>
public class ServiceProviderBase : IStepDebugger, IDisposable
{
    protected readonly HttpMethod[] bodyMethods = new HttpMethod[] { HttpMethod.Post, HttpMethod.Put, HttpMethod.Patch };

    /// <summary>
    /// Фабрика для создания http-клиентов
    /// </summary>
    protected readonly IHttpClientFactory httpFactory;

    /// <summary> Host or url начало запроса, обновляется при смене строки подключения </summary>
    protected string host;
    public string Host => host;
    /// <summary> Таймаут http-запроса </summary>
    protected TimeSpan httpTimeout;
    /// <summary> Таймаут получения семафора для подключения под заданными параметрами (с оданковыми параметрами может быть десколько подключений)</summary>
    protected TimeSpan lockTimeout = TimeSpan.Zero;
    /// <summary> Пауза между запросами </summary>
    protected TimeSpan requestPeriod = TimeSpan.Zero;
    /// <summary> Объект для логирования и отладки</summary>
    protected IStepDebugger debugger;

    /// <summary> Количество загрузок заказов за срабатывание (если <= 0 - не задано) </summary>
    protected int loadPortion;
    /// <summary> Признак, что в работе прокси используются cookies </summary>
    protected bool useCookies;

    /// <summary>
    /// Обновление параметров сервера
    /// </summary>
    public virtual void SettingsUpdate(ProviderConnectSettings settings)
    {
        host = settings.Url;
        // A null HttpTimeout defaults to 30000 ms.
        httpTimeout = TimeSpan.FromMilliseconds(settings.HttpTimeout ?? 30000);
        lockTimeout = settings.LockTimeout;
        requestPeriod = settings.RequestPeriod;
        loadPortion = settings.LoadPortion;
        useCookies = settings.UseCookies;

    }
    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="httpClientFactory"></param>
    /// <param name="debugger"></param>
    public ServiceProviderBase(ProviderConnectSettings settings, IHttpClientFactory httpClientFactory, IStepDebugger debugger)
    {
        httpFactory = httpClientFactory;
        SettingsUpdate(settings);
        this.debugger = debugger;
    }

    /// <summary> Отладка работы </summary>
    public RobotDebugLine Debug(string text, LogLevel level = LogLevel.Information, string scope = null) => debugger?.Debug(text, level, scope);

    /// <summary>
    /// Текущие отладиочные сообщения
    /// </summary>
    public IEnumerable<RobotDebugLine> Lines => debugger?.Lines ?? new List<RobotDebugLine>();
    /// <summary>
    /// Максимальное количество сообщений
    /// </summary>
    public int DebugLinesMaxCount
    {
        get => debugger?.DebugLinesMaxCount ?? 0;
        set
        {
            if (debugger != null)
                debugger.DebugLinesMaxCount = value;
        }
    }


    /// <summary>
    /// Сериализация
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public virtual string Serialize(object obj) => JsonSerializer.Serialize(obj);
    /// <summary>
    /// Десериализация
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="str"></param>
    /// <returns></returns>
    public virtual T Deserialize<T>(string str) => JsonSerializer.Deserialize<T>(str);

    /// <summary>
    /// Создать тело запроса
    /// </summary>
    /// <param name="data"></param>
    /// <param name="parameters"></param>
    /// <returns></returns>
    protected virtual StringContent createStringContent(string data, object parameters = null) => new StringContent(data ?? "", System.Text.Encoding.UTF8, "application/json");
    /// <summary>
    /// Создать url с параметрами
    /// </summary>
    /// <param name="method"></param>
    /// <param name="parameters"></param>
    /// <returns></returns>
    protected virtual Uri createUrl(string method, object parameters = null) => new Uri(method.StartsWith("http") ? method : host + method);
    /// <summary>
    /// Создать запрос
    /// </summary>
    /// <param name="httpMethod"></param>
    /// <param name="method"></param>
    /// <param name="data"></param>
    /// <param name="parameters"></param>
    /// <returns></returns>
    protected virtual HttpRequestMessage createRequest(HttpMethod httpMethod, string method, string data = null, object parameters = null)
    {
        var req = new HttpRequestMessage
        {
            Method = httpMethod,
            RequestUri = createUrl(method, parameters)
        };
        // Only POST, PUT and PATCH get a body. For other methods, data is used only in the debug
        // line.
        if (bodyMethods.Contains(httpMethod))
            req.Content = createStringContent(data, parameters);
        debugger?.Debug($"created request {httpMethod} {data}");
        return req;
    }

    /// <summary>
    /// Создать клиент с заданными параметрами:<br/> 
    /// - создание клиента из фабрики - когда connect == null<br/> 
    /// - создание обычного клиента с таймаутом - когда connect != null и не заданы Proxy и Cookies<br/> 
    ///  - создание клиента с обработчиком, таймаутом, прокси и куками - когда в коннекте есть прокси или заданы добавить куки в настрйоках<br/>
    /// </summary>
    /// <param name="connect"></param>
    /// <returns></returns>
    protected virtual HttpClient createClient(Connect connect = null)
    {
        HttpClient http = null;
        if (connect == null)
            http = httpFactory.CreateClient();
        else
            if (connect.Proxy != null || useCookies)
        {
            var handler = new HttpClientHandler();
            if (connect.Proxy != null)
                handler.Proxy = connect.Proxy;
            if (useCookies)
            {
                // A fresh CookieContainer is put on the connect each time a client is built, so
                // cookies from an earlier client are not carried over.
                connect.Cookies = new CookieContainer();
                handler.CookieContainer = connect.Cookies;
            }
            http = new HttpClient(handler);
        }
        else
            http = new HttpClient();

        // The factory client also gets httpTimeout, overriding its configured timeout.
        http.Timeout = httpTimeout;
        return http;
    }

    /// <summary>
    /// Преобразование исключения в Result200
    /// </summary>
    /// <param name="e"></param>
    protected virtual Result<string> genErrorResponse(Exception e) => genErrorResponse<string>(e);

    /// <summary>
    /// Преобразование исключения в Result200
    /// </summary>
    /// <param name="e"></param>
    protected virtual Result<T> genErrorResponse<T>(Exception e)
    {
        if (e.InnerException != null)
        {
            string deepMessage = e.InnerException.Message;
            if (e.InnerException.InnerException != null)
                deepMessage += " " + e.InnerException.InnerException.Message;

            if (e.InnerException is HttpRequestException)
            {
                if (e.InnerException.InnerException != null && e.InnerException.InnerException is System.Net.Sockets.SocketException)
                {
                    var eCode = (short)(e.InnerException.InnerException as System.Net.Sockets.SocketException).SocketErrorCode;
                    // The SocketException code is cast to short. 10061 is mapped to 503, keeping
                    // the socket code as SubCode.
                    if (eCode == 10061) // No connection could be made because the target machine actively refused
                        return new Result<T>(503, deepMessage) { SubCode = eCode };
                    // A connect timeout (10060) is reported like the other timeouts, as 503 with
                    // SubCode 5000.
                    if (eCode == 10060) // Connection failed (connection response missing for a minute)
                        return new Result<T>(503, deepMessage) { SubCode = 5000 };
                    return new Result<T>(2001, deepMessage) { SubCode = eCode };
                }
                if (e.InnerException.InnerException != null && e.InnerException.InnerException is AuthenticationException)
                    return new Result<T>(2001, deepMessage) { SubCode = 2002 };
            }
            else if (e.InnerException is TaskCanceledException)
            {
                // An HttpClient timeout surfaces as a TaskCanceledException, so it is mapped to
                // the same 503/5000 pair as a socket timeout.
                return new Result<T>(503, null) { SubCode = 5000, Description = $"Request timeout {httpTimeout} | {deepMessage}" };
            }

        }
        // This is the fallback for any exception that has no recognised inner exception.
        return new Result<T>(2001, e.Message) { SubCode = 2002 };
    }


    /// <summary>
    /// Чтение тела ответа
    /// </summary>
    /// <param name="response"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    protected virtual async Task<Result<string>> loadResponse(HttpResponseMessage response, TimeSpan timeout)
    {
        string content = null;
        if (response == null)
            return new Result<string>(2001, "Response is null") { SubCode = 2002 };
        try
        {
            // A zero timeout means the read has no cancellation limit.
            if (timeout == TimeSpan.Zero)
                content = await response.Content.ReadAsStringAsync();
            else
            {
                using var tokenSource = new System.Threading.CancellationTokenSource(timeout);
                content = await response.Content.ReadAsStringAsync(tokenSource.Token);
            }
        }
        catch (TaskCanceledException)
        {
            return new Result<string>(2001, null) { SubCode = 5000, Description = $"Response timeout {timeout}" };
        }
        catch (Exception e)
        {
            // в тексте ошибки код ошибки хттп
            return new Result<string>(2001, $"Read response exception {e.Message} reponse status {response.StatusCode} message {response.ReasonPhrase}") { SubCode = (short)response.StatusCode };
        }
        // On a non-success status, the body read so far is returned in Value, and the HTTP status
        // is kept as SubCode.
        if (!response.IsSuccessStatusCode)
            return new Result<string>(2001, response.ReasonPhrase) { SubCode = (short)response.StatusCode, Value = content };
        return new Result<string>(content);
    }
    /// <summary>
    /// Отправить запрос через временный клиент
    /// </summary>
    /// <param name="http"></param>
    /// <param name="req"></param>
    /// <returns></returns>
    protected virtual async Task<Result<string>> sendLoad(HttpClient http, HttpRequestMessage req)
    {

        HttpResponseMessage response = null;
        try
        {
            // .Result blocks until the send finishes, and faults arrive wrapped in
            // AggregateException. That is why genErrorResponse inspects InnerException.
            response = http.SendAsync(req).Result;
        }
        catch (Exception e)
        {
            var er = genErrorResponse(e);
            if (er.SubCode == 5000)
                er.Description += $" time {http.Timeout}";
            debugger?.Debug($"send result {er}");
            return er;
        }
        // The body read reuses the client's Timeout as its own limit, so sending and reading can
        // each take the full httpTimeout.
        var r = await loadResponse(response, http.Timeout);
        response.Dispose();
        debugger?.Debug($"send result {r} {r.Value}");
        return r;
    }

    /// <summary>
    /// Отправить запрос через клиента из коннекта, предварительно создав клиента и получив слим, учитывая установленные паузы запроса и таймауты.
    /// </summary>
    /// <param name="connect"></param>
    /// <param name="req"></param>
    /// <returns></returns>
    protected virtual async Task<Result<string>> sendLoad(Connect connect, HttpRequestMessage req)
    {
        var locked = false;
        SemaphoreSlim semaphore = null;
        try
        {
            // The client is created once per connect under the connect lock. Concurrent callers
            // share it and are then serialised by the connect's semaphore.
            lock (connect)
            {
                if (connect.Client == null)
                    connect.Client = createClient(connect);
                semaphore = connect.Semaphore;
            }
            // A zero lockTimeout means wait for the semaphore without limit.
            if (lockTimeout == TimeSpan.Zero)
            {
                await semaphore.WaitAsync();
                locked = true;
            }
            else
                locked = await semaphore.WaitAsync(lockTimeout);
            // locked stays false on this path, so finally does not release a slot that was never
            // taken.
            if (!locked) return new Result<string>(503, $"Request wait lock timeout {lockTimeout}") { SubCode = 5000 };

            if (requestPeriod != TimeSpan.Zero)
            {
                // This keeps at least requestPeriod between the starts of consecutive requests on
                // one connect. For example, with a 1 s period and 300 ms elapsed, it waits 700 ms.
                var period = Time.UtcNow - connect.RequestStarted;
                if (period < requestPeriod)
                    await Task.Delay(requestPeriod - period);
            }
            // The start time is recorded after the wait and before the send, so the next caller
            // measures from this request's real start.
            connect.RequestStarted = Time.UtcNow;
            var task = sendLoad(connect.Client, req);
            connect.Task = task;
            var r = await task;
            // ErrorsCount counts consecutive failures and resets on the first success.
            if (r.Success)
                connect.ErrorsCount = 0;
            else
                connect.ErrorsCount++;
            return r;
        }
        catch (Exception e)
        {
            return new Result<string>(e);
        }
        finally
        {
            if (locked) semaphore.Release();
        }
    }



    /// <summary>
    /// Чтение тела ответа
    /// </summary>
    /// <param name="response"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    protected virtual async Task<Result<byte[]>> loadResponseBin(HttpResponseMessage response, TimeSpan timeout)
    {
        byte[] content = null;
        if (response == null)
            return new Result<byte[]>(2001, "Response is null") { SubCode = 2002 };
        try
        {
            if (timeout == TimeSpan.Zero)
                content = await response.Content.ReadAsByteArrayAsync();
            else
            {
                using var tokenSource = new System.Threading.CancellationTokenSource(timeout);
                content = await response.Content.ReadAsByteArrayAsync(tokenSource.Token);
            }
        }
        catch (TaskCanceledException)
        {
            return new Result<byte[]>(2001, null) { SubCode = 5000, Description = $"Response timeout {timeout}" };
        }
        catch (Exception e)
        {
            // в тексте ошибки код ошибки хттп
            return new Result<byte[]>(2001, $"Read response exception {e.Message} reponse status {response.StatusCode} message {response.ReasonPhrase}") { SubCode = (short)response.StatusCode };
        }
        if (!response.IsSuccessStatusCode)
            return new Result<byte[]>(2001, response.ReasonPhrase) { SubCode = (short)response.StatusCode, Value = content };
        return new Result<byte[]>(content);
    }
    /// <summary>
    /// Отправить запрос через временный клиент
    /// </summary>
    /// <param name="http"></param>
    /// <param name="req"></param>
    /// <returns></returns>
    protected virtual async Task<Result<byte[]>> sendLoadBin(HttpClient http, HttpRequestMessage req)
    {
        HttpResponseMessage response = null;
        try
        {
            response = http.SendAsync(req).Result;
        }
        catch (Exception e)
        {
            var er = genErrorResponse<byte[]>(e);
            debugger?.Debug($"send result {er}");
            return er;
        }
        var r = await loadResponseBin(response, http.Timeout);
        response.Dispose();
        debugger?.Debug($"send result {r} {r.Value}");
        return r;
    }

    /// <summary>
    /// Отправить запрос через клиента из коннекта, предварительно создав клиента и получив слим, учитывая установленные паузы запроса и таймауты.
    /// </summary>
    /// <param name="connect"></param>
    /// <param name="req"></param>
    /// <returns></returns>
    protected virtual async Task<Result<byte[]>> sendLoadBin(Connect connect, HttpRequestMessage req)
    {
        var locked = false;
        SemaphoreSlim semaphore = null;
        try
        {
            lock (connect)
            {
                if (connect.Client == null)
                    connect.Client = createClient(connect);
                semaphore = connect.Semaphore;
            }
            if (lockTimeout == TimeSpan.Zero)
            {
                await semaphore.WaitAsync();
                locked = true;
            }
            else
                locked = await semaphore.WaitAsync(lockTimeout);
            if (!locked) return new Result<byte[]>(503, $"Request wait lock timeout {lockTimeout}") { SubCode = 5000 };

            if (requestPeriod != TimeSpan.Zero)
            {
                var period = Time.UtcNow - connect.RequestStarted;
                if (period < requestPeriod)
                    await Task.Delay(requestPeriod - period);
            }
            connect.RequestStarted = Time.UtcNow;
            var task = sendLoadBin(connect.Client, req);
            connect.Task = task;
            var r = await task;
            if (r.Success)
                connect.ErrorsCount = 0;
            else
                connect.ErrorsCount++;
            return r;
        }
        catch (Exception e)
        {
            return new Result<byte[]>(e);
        }
        finally
        {
            if (locked) semaphore.Release();
        }
    }

    /// <summary>
    /// Кодировать параметры для добавления в url
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    protected string urlEncode(string url) => System.Uri.EscapeDataString(url);


    /// <summary>
    /// Освобождение ресурсов провайдера
    /// </summary>
    public virtual void Dispose()
    {
        debugger = null;
    }
}
