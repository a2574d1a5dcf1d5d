/* Stands in for Windows' version.dll under Mono on Linux: built as libversion.so by
   MimerexMonitoringProtocol's build, which maps "version.dll" to it (MimerexMonitoringProtocol.dll.config).
   GetFileVersionInfoSize and GetFileVersionInfo hand over the RT_VERSION resource of a PE file (32 or 64 bit);
   VerQueryValue answers a block path such as "\" (VS_FIXEDFILEINFO) or "\StringFileInfo\040904B0\ProductName"
   (text as UTF-8, what Mono's ANSI marshalling reads), from a per-thread copy valid until the thread's next call. */
#include <ctype.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

static uint32_t rd16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t rd32(const uint8_t *p) { return rd16(p) | rd16(p + 2) << 16; }

/* file offset of an RVA, 0 when no section holds it */
static uint64_t rva_off(const uint8_t *f, uint64_t sec, unsigned nsec, uint32_t rva)
{
    for (; nsec--; sec += 40)
    {
        uint32_t va = rd32(f + sec + 12);
        if (rva >= va && rva - va < rd32(f + sec + 16)) return rd32(f + sec + 20) + (uint64_t)(rva - va);
    }
    return 0;
}

/* OffsetToData of the entry with this id (the first entry when id < 0) of a resource directory, 0 when none */
static uint32_t res_entry(const uint8_t *f, uint64_t n, uint64_t root, uint32_t dir, int64_t id)
{
    uint64_t d = root + (dir & 0x7FFFFFFF), i;
    if (d + 16 > n) return 0;
    for (i = 0; i < rd16(f + d + 12) + rd16(f + d + 14) && d + 24 + 8 * i <= n; i++)
        if (id < 0 || rd32(f + d + 16 + 8 * i) == id) return rd32(f + d + 20 + 8 * i);
    return 0;
}

/* offset of the RT_VERSION resource (first name, first language) of the PE file f, its size in *size; 0 when none */
static uint64_t find_version(const uint8_t *f, uint64_t n, uint32_t *size)
{
    uint64_t pe, opt, sec, dd, root, data;
    uint32_t e;
    unsigned nsec;
    if (n < 64 || rd16(f) != 0x5A4D) return 0;
    pe = rd32(f + 60);
    if (pe + 26 > n || rd32(f + pe) != 0x4550) return 0;
    nsec = rd16(f + pe + 6);
    opt = pe + 24;
    sec = opt + rd16(f + pe + 20);
    dd = opt + (rd16(f + opt) == 0x20B ? 112 : 96) + 2 * 8;
    if (dd + 8 > sec || sec + 40 * nsec > n) return 0;
    if (!(root = rva_off(f, sec, nsec, rd32(f + dd)))) return 0;
    if (!(e = res_entry(f, n, root, 0, 16)) || !(e = res_entry(f, n, root, e, -1)) || !(e = res_entry(f, n, root, e, -1))
        || root + e + 8 > n) return 0;
    data = rva_off(f, sec, nsec, rd32(f + root + e));
    *size = rd32(f + root + e + 4);
    return data && data + *size <= n ? data : 0;
}

/* copies up to len bytes of the file's version resource to data (when given); returns its size, 0 when it has none */
static uint32_t read_version(const char *path, void *data, uint32_t len)
{
    struct stat st;
    uint32_t size = 0;
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    if (fstat(fd, &st) == 0 && S_ISREG(st.st_mode) && st.st_size > 0)
    {
        const uint8_t *f = mmap(NULL, st.st_size, PROT_READ, MAP_PRIVATE, fd, 0);
        if (f != MAP_FAILED)
        {
            uint64_t off = find_version(f, st.st_size, &size);
            if (!off) size = 0;
            else if (data) memcpy(data, f + off, len < size ? len : size);
            munmap((void *)f, st.st_size);
        }
    }
    close(fd);
    return size;
}

uint32_t GetFileVersionInfoSize(const char *path, uint32_t *handle)
{
    if (handle) *handle = 0;
    return read_version(path, NULL, 0);
}

int GetFileVersionInfo(const char *path, uint32_t handle, uint32_t len, void *data)
{
    return read_version(path, data, len) != 0;
}

static __thread uint8_t *answer;
static __thread size_t answer_cap;

/* UTF-16 text of at most units characters as UTF-8 in the per-thread answer */
static size_t to_utf8(const uint8_t *s, uint32_t units)
{
    uint32_t i, c;
    size_t k = 0;
    uint8_t *o = answer;
    for (i = 0; i < units && (c = rd16(s + 2 * i)); i++)
    {
        if ((c & 0xFC00) == 0xD800 && i + 1 < units && (rd16(s + 2 * i + 2) & 0xFC00) == 0xDC00)
            c = 0x10000 + ((c - 0xD800) << 10) + (rd16(s + 2 * ++i) - 0xDC00);
        if (c < 0x80) o[k++] = c;
        else
        {
            int m = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            o[k++] = (0x780 >> m) | c >> 6 * m;
            while (m--) o[k++] = 0x80 | (c >> 6 * m & 0x3F);
        }
    }
    o[k] = 0;
    return k + 1;
}

/* walks the VS_VERSIONINFO block (wLength, wValueLength, wType, UTF-16 key, value, children, 32-bit aligned) */
int VerQueryValue(const void *block, const char *sub, void **buffer, unsigned *len)
{
    const uint8_t *b = block;
    uint32_t pos = 0, end = rd16(b), key, value, vlen, child;
    size_t k;
    for (;;)
    {
        for (key = pos + 6; key + 2 <= end && rd16(b + key); key += 2);
        value = (key + 5) & ~3u;
        vlen = rd16(b + pos + 2) * (rd16(b + pos + 4) == 1 ? 2 : 1);
        if (value > end) value = end;
        if (vlen > end - value) vlen = end - value;
        while (*sub == '\\') sub++;
        if (!*sub) break;
        for (child = (value + vlen + 3) & ~3u; child + 6 <= end && rd16(b + child) >= 6; child = (child + rd16(b + child) + 3) & ~3u)
        {
            uint32_t c = child + 6;
            for (k = 0; sub[k] && sub[k] != '\\' && c + 2 <= end; k++, c += 2)
                if (rd16(b + c) > 0x7F || tolower(rd16(b + c)) != tolower((unsigned char)sub[k])) break;
            if ((!sub[k] || sub[k] == '\\') && c + 2 <= end && !rd16(b + c)) break;
        }
        if (child + 6 > end || rd16(b + child) < 6) return 0;
        pos = child;
        if (end > child + rd16(b + child)) end = child + rd16(b + child);
        sub += k;
    }
    if (3 * (size_t)vlen + 1 > answer_cap)
    {
        void *p = realloc(answer, 3 * (size_t)vlen + 1);
        if (!p) return 0;
        answer = p;
        answer_cap = 3 * (size_t)vlen + 1;
    }
    if (rd16(b + pos + 4) == 1) *len = to_utf8(b + value, vlen / 2);
    else if (!vlen) return 0;
    else memcpy(answer, b + value, *len = vlen);
    *buffer = answer;
    return 1;
}
