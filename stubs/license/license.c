/*
 * Stand-in for the native licence component (Interchanger.WindowsHost.dll).
 * The real component and its licence server are not part of this repository. This stand-in
 * always reports Trial: activation is always refused, there is no masked key and no support
 * token, and no key opens it. It does run a local broker session and hands out job contexts
 * that name that session, the entitlement "trial" and an FNV-1a 64 hash of the signed draft.
 *
 * Build: cc -shared -fPIC license.c -o Runtime/Interchanger.WindowsHost.dll
 */
#include <stdio.h>
#include <string.h>
#include <time.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

enum { TRIAL = 0, REJECTED = 2, INVALID_INPUT = 4 };

static char session_id[33];
static unsigned long long counter;

static unsigned long long fnv1a64(const unsigned char *data, size_t length, unsigned long long hash)
{
    for (size_t index = 0; index < length; index++) {
        hash ^= data[index];
        hash *= 1099511628211ULL;
    }
    return hash;
}

static void random_hex(char *output)
{
    unsigned long long seed[3] = { (unsigned long long)time(NULL), (unsigned long long)clock(), ++counter };
    unsigned long long first = fnv1a64((const unsigned char *)seed, sizeof seed, 14695981039346656037ULL);
    unsigned long long second = fnv1a64((const unsigned char *)&output, sizeof output, first);
    snprintf(output, 33, "%016llx%016llx", first, second);
}

static int write_output(char *output, int capacity, const char *text)
{
    if (output == NULL || capacity <= 0 || (int)strlen(text) >= capacity) return INVALID_INPUT;
    strcpy(output, text);
    return 0;
}

EXPORT int interchanger_windows_license_state_v1(void) { return TRIAL; }

EXPORT int interchanger_windows_masked_license_key_v1(char *output, int capacity)
{
    if (output != NULL && capacity > 0) output[0] = '\0';
    return 0;
}

EXPORT int interchanger_windows_activate_v1(const char *key, const char *machine_name)
{
    (void)key;
    (void)machine_name;
    return REJECTED;
}

EXPORT int interchanger_windows_validate_v1(void) { return TRIAL; }

EXPORT int interchanger_windows_deactivate_v1(void) { return TRIAL; }

EXPORT int interchanger_windows_broker_start_v1(char *output, int capacity)
{
    char key[33], text[128];
    random_hex(session_id);
    random_hex(key);
    snprintf(text, sizeof text, "{\"sessionID\":\"%s\",\"brokerPublicKey\":\"%s\"}", session_id, key);
    return write_output(output, capacity, text);
}

EXPORT int interchanger_windows_job_context_v1(const char *draft_request, char *output, int capacity)
{
    char text[160];
    if (session_id[0] == '\0' || draft_request == NULL) return REJECTED;
    snprintf(text, sizeof text, "{\"sessionID\":\"%s\",\"entitlement\":\"trial\",\"draftHash\":\"%016llx\"}",
        session_id, fnv1a64((const unsigned char *)draft_request, strlen(draft_request), 14695981039346656037ULL));
    return write_output(output, capacity, text);
}

EXPORT void interchanger_windows_broker_clear_v1(void) { session_id[0] = '\0'; }

EXPORT int interchanger_windows_support_token_v1(char *output, int capacity)
{
    if (output != NULL && capacity > 0) output[0] = '\0';
    return 0;
}
