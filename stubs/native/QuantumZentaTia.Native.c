/*
 * Stand-in for QuantumZentaTia.Native.dll, the product's native device library (the TPM binding
 * device; no source or binary of it is in the repo). It exports the functions the code calls:
 * SA_GetDeviceBindingIdV3 and SA_GetFallbackDeviceBindingIdV3 (002 SaDeviceProbeWorker),
 * SA_AntiDebugScore (SaDeviceIdentity) and SA_SelfCheck (SaNative). Built as an ELF shared
 * object under the DLL's file name, loaded through the kernel32 stand-in (kernel32.c).
 * This machine has no TPM, so both bindings are the software fallback: SHA-256 over a fixed
 * prefix followed by /etc/machine-id (else the D-Bus machine id, else the host name), stable
 * for this machine.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define SA_OK 0
#define SA_NO_DEVICE_ID (-1)
#define FLAG_FALLBACK 2u
#define FLAG_VIRTUALIZED 4u

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2
};

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(uint32_t h[8], const uint8_t *p)
{
    uint32_t w[64], a, b, c, d, e, f, g, k, t1, t2;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[i * 4] << 24 | (uint32_t)p[i * 4 + 1] << 16 | (uint32_t)p[i * 4 + 2] << 8 | p[i * 4 + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3))
             + w[i - 7] + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    a = h[0]; b = h[1]; c = h[2]; d = h[3]; e = h[4]; f = h[5]; g = h[6]; k = h[7];
    for (int i = 0; i < 64; i++) {
        t1 = k + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
        k = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
    }
    h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e; h[5] += f; h[6] += g; h[7] += k;
}

static void sha256(const uint8_t *data, size_t len, uint8_t out[32])
{
    uint32_t h[8] = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };
    uint8_t tail[128] = { 0 };
    size_t full = len & ~(size_t)63, rest = len - full;
    for (size_t i = 0; i < full; i += 64) sha256_block(h, data + i);
    memcpy(tail, data + full, rest);
    tail[rest] = 0x80;
    size_t tailLen = rest < 56 ? 64 : 128;
    uint64_t bits = (uint64_t)len * 8;
    for (int i = 0; i < 8; i++) tail[tailLen - 1 - i] = (uint8_t)(bits >> (8 * i));
    for (size_t i = 0; i < tailLen; i += 64) sha256_block(h, tail + i);
    for (int i = 0; i < 32; i++) out[i] = (uint8_t)(h[i / 4] >> (24 - 8 * (i % 4)));
}

/* A guest reports the "hypervisor" CPU flag. */
static int is_virtualized(void)
{
    char line[4096];
    int found = 0;
    FILE *f = fopen("/proc/cpuinfo", "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f))
        found = strncmp(line, "flags", 5) == 0 && strstr(line, " hypervisor") != NULL;
    fclose(f);
    return found;
}

static int software_binding(uint8_t *out32, uint32_t *flags)
{
    static const char label[] = "QuantumZentaTia.DeviceBinding.v3|";
    uint8_t buf[sizeof label + 128];
    size_t n = sizeof label - 1;
    if (!out32 || !flags) return SA_NO_DEVICE_ID;
    *flags = 0;
    memcpy(buf, label, n);
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f) f = fopen("/var/lib/dbus/machine-id", "r");
    size_t got = 0;
    if (f) {
        got = fread(buf + n, 1, 128, f);
        fclose(f);
    } else if (gethostname((char *)buf + n, 128) == 0) {
        got = strnlen((const char *)buf + n, 128);
    }
    while (got > 0 && (buf[n + got - 1] == '\n' || buf[n + got - 1] == ' ')) got--;
    if (got == 0) return SA_NO_DEVICE_ID;
    sha256(buf, n + got, out32);
    *flags = FLAG_FALLBACK | (is_virtualized() ? FLAG_VIRTUALIZED : 0u);
    return SA_OK;
}

/* "auto": the TPM binding where there is a TPM, else the fallback; here always the fallback. */
int SA_GetDeviceBindingIdV3(uint8_t *out32, uint32_t *flags)
{
    return software_binding(out32, flags);
}

int SA_GetFallbackDeviceBindingIdV3(uint8_t *out32, uint32_t *flags)
{
    return software_binding(out32, flags);
}

/* 100 when a debugger (a tracer) is attached to this process, else 0. */
int SA_AntiDebugScore(void)
{
    char line[256];
    int tracer = 0;
    FILE *f = fopen("/proc/self/status", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "TracerPid: %d", &tracer) == 1) break;
    fclose(f);
    return tracer != 0 ? 100 : 0;
}

/* Counts the self-checks run in this process. */
int SA_SelfCheck(void)
{
    static int count;
    return ++count;
}
