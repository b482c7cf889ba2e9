/*
 * Stand-in for Windows' IP helper API (iphlpapi.dll), built as libiphlpapi.so beside CloseTheDoor.exe.
 * GetExtendedTcpTable (listeners) and GetExtendedUdpTable (bound sockets) read /proc/net/{tcp,udp}{,6}
 * and find each socket's owning PID through the /proc/<pid>/fd links; a socket without a known owner
 * is left out. Tables are a uint count followed by the rows that libDllIp declares.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define AF_INET_WIN 2
#define AF_INET6_WIN 23

typedef struct { uint32_t state, localAddr; uint8_t localPort[4]; uint32_t remoteAddr; uint8_t remotePort[4]; int32_t pid; } TCPROW;
typedef struct { uint8_t localAddr[16]; uint32_t localScope; uint8_t localPort[4]; uint8_t remoteAddr[16]; uint32_t remoteScope; uint8_t remotePort[4]; uint32_t state; int32_t pid; } TCP6ROW;
typedef struct { uint32_t localAddr; uint8_t localPort[4]; int32_t pid; } UDPROW;
typedef struct { uint8_t localAddr[16]; uint32_t localScope; uint8_t localPort[4]; int32_t pid; } UDP6ROW;

typedef struct { unsigned long inode; int pid; } OWNER;
typedef struct { uint8_t addr[16]; unsigned port; } ENDPOINT;

/* Every socket inode held open by a process, read from /proc/<pid>/fd. */
static OWNER *ReadOwners(size_t *pnCount)
{
	OWNER *aOwners = NULL;
	size_t nCount = 0, nAlloc = 0;
	DIR *dProc = opendir("/proc");
	struct dirent *deProc;
	while (dProc && (deProc = readdir(dProc)) != NULL) {
		int nPid = atoi(deProc->d_name);
		char sPath[300], sLink[64];
		if (nPid <= 0)
			continue;
		snprintf(sPath, sizeof sPath, "/proc/%d/fd", nPid);
		DIR *dFd = opendir(sPath);
		struct dirent *deFd;
		while (dFd && (deFd = readdir(dFd)) != NULL) {
			unsigned long nInode;
			snprintf(sPath, sizeof sPath, "/proc/%d/fd/%s", nPid, deFd->d_name);
			ssize_t nLen = readlink(sPath, sLink, sizeof sLink - 1);
			if (nLen <= 0)
				continue;
			sLink[nLen] = 0;
			if (sscanf(sLink, "socket:[%lu]", &nInode) != 1)
				continue;
			if (nCount == nAlloc) {
				nAlloc = nAlloc ? nAlloc * 2 : 256;
				aOwners = realloc(aOwners, nAlloc * sizeof *aOwners);
			}
			aOwners[nCount].inode = nInode;
			aOwners[nCount++].pid = nPid;
		}
		if (dFd)
			closedir(dFd);
	}
	if (dProc)
		closedir(dProc);
	*pnCount = nCount;
	return aOwners;
}

/*
 * Reads the sockets of one /proc/net file (TCP ones in state LISTEN only) whose owner is known.
 * Addresses are printed as 32-bit words in host order, so storing each word back gives network order.
 */
static size_t ReadSockets(const char *sFile, int bIpv6, int bListenOnly, ENDPOINT **paEndpoints, int **paPids)
{
	size_t nOwners, nCount = 0, nAlloc = 0;
	OWNER *aOwners = ReadOwners(&nOwners);
	FILE *f = fopen(sFile, "r");
	char sLine[512];
	*paEndpoints = NULL;
	*paPids = NULL;
	if (f && fgets(sLine, sizeof sLine, f)) {	/* header line */
		while (fgets(sLine, sizeof sLine, f)) {
			char sAddr[40];
			unsigned nPort, nState;
			unsigned long nInode;
			if (sscanf(sLine, " %*d: %39[0-9A-Fa-f]:%x %*s %x %*s %*s %*s %*s %*s %lu", sAddr, &nPort, &nState, &nInode) != 4)
				continue;
			if (bListenOnly && nState != 0x0A)
				continue;
			int nPid = -1;
			for (size_t i = 0; i < nOwners && nPid < 0; i++)
				if (aOwners[i].inode == nInode)
					nPid = aOwners[i].pid;
			if (nPid < 0)
				continue;
			if (nCount == nAlloc) {
				nAlloc = nAlloc ? nAlloc * 2 : 64;
				*paEndpoints = realloc(*paEndpoints, nAlloc * sizeof **paEndpoints);
				*paPids = realloc(*paPids, nAlloc * sizeof **paPids);
			}
			ENDPOINT *ep = &(*paEndpoints)[nCount];
			memset(ep, 0, sizeof *ep);
			for (int w = 0; w < (bIpv6 ? 4 : 1); w++) {
				char sWord[9] = { 0 };
				memcpy(sWord, sAddr + w * 8, 8);
				uint32_t nWord = (uint32_t)strtoul(sWord, NULL, 16);
				memcpy(ep->addr + w * 4, &nWord, 4);
			}
			ep->port = nPort;
			(*paPids)[nCount++] = nPid;
		}
	}
	if (f)
		fclose(f);
	free(aOwners);
	return nCount;
}

/* Fills the table: a uint count, then the rows; too small a buffer gets the size it needs. */
static uint32_t FillTable(void *pTable, int32_t *pdwSize, const char *sFile, int bIpv6, int bTcp)
{
	ENDPOINT *aEndpoints;
	int *aPids;
	size_t nRowSize = bTcp ? (bIpv6 ? sizeof(TCP6ROW) : sizeof(TCPROW)) : (bIpv6 ? sizeof(UDP6ROW) : sizeof(UDPROW));
	size_t nCount = ReadSockets(sFile, bIpv6, bTcp, &aEndpoints, &aPids);
	size_t nNeeded = sizeof(uint32_t) + (nCount ? nCount : 1) * nRowSize;
	uint32_t nRet = NO_ERROR;

	if (pTable == NULL || *pdwSize < (int32_t)nNeeded) {
		*pdwSize = (int32_t)nNeeded;
		nRet = ERROR_INSUFFICIENT_BUFFER;
	} else {
		uint8_t *pRow = (uint8_t *)pTable + sizeof(uint32_t);
		*(uint32_t *)pTable = (uint32_t)nCount;
		memset(pRow, 0, nCount * nRowSize);
		for (size_t i = 0; i < nCount; i++, pRow += nRowSize) {
			uint8_t aPort[4] = { (uint8_t)(aEndpoints[i].port >> 8), (uint8_t)(aEndpoints[i].port & 0xFF), 0, 0 };
			if (bTcp && bIpv6) {
				TCP6ROW *r = (TCP6ROW *)pRow;
				memcpy(r->localAddr, aEndpoints[i].addr, 16);
				memcpy(r->localPort, aPort, 4);
				r->state = 2;	/* MIB_TCP_STATE_LISTEN */
				r->pid = aPids[i];
			} else if (bTcp) {
				TCPROW *r = (TCPROW *)pRow;
				memcpy(&r->localAddr, aEndpoints[i].addr, 4);
				memcpy(r->localPort, aPort, 4);
				r->state = 2;
				r->pid = aPids[i];
			} else if (bIpv6) {
				UDP6ROW *r = (UDP6ROW *)pRow;
				memcpy(r->localAddr, aEndpoints[i].addr, 16);
				memcpy(r->localPort, aPort, 4);
				r->pid = aPids[i];
			} else {
				UDPROW *r = (UDPROW *)pRow;
				memcpy(&r->localAddr, aEndpoints[i].addr, 4);
				memcpy(r->localPort, aPort, 4);
				r->pid = aPids[i];
			}
		}
	}
	free(aEndpoints);
	free(aPids);
	return nRet;
}

uint32_t GetExtendedTcpTable(void *pTcpTable, int32_t *pdwSize, int32_t bOrder, int32_t ulAf, int32_t tableClass, int32_t reserved)
{
	return FillTable(pTcpTable, pdwSize, ulAf == AF_INET6_WIN ? "/proc/net/tcp6" : "/proc/net/tcp", ulAf == AF_INET6_WIN, 1);
}

uint32_t GetExtendedUdpTable(void *pUdpTable, int32_t *pdwSize, int32_t bOrder, int32_t ulAf, int32_t tableClass, int32_t reserved)
{
	return FillTable(pUdpTable, pdwSize, ulAf == AF_INET6_WIN ? "/proc/net/udp6" : "/proc/net/udp", ulAf == AF_INET6_WIN, 0);
}
