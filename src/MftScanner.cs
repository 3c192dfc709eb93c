/*
 * Builds a folder-size tree for an NTFS volume by reading the Master File Table straight from the
 * raw volume instead of enumerating files. Scan checks that the path sits on a lettered NTFS
 * drive, opens the volume and hands the handle to a Reader; any failure yields null plus a reason.
 * Reader.Run decodes the boot sector, finds the MFT's extents in record 0 and streams every record
 * through Parse, which fills parallel arrays indexed by record number. Build then links
 * directories into child lists, walks down to the requested folder, creates Node objects, adds
 * file sizes to their folders, rolls them up and picks the largest named files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DiskSpaceViewer
{
    internal static class MftScanner
    {
        /// <summary>
        /// Run reports the record index as the file count with zero bytes; Build reports real file
        /// and byte totals.
        /// </summary>
        public delegate void Progress(long files, long bytes, string status);

        // --- Per-record flags and limits ----------------------------------------------
        private const byte InUse=1, Dir=2, Link=4, Cloud=8, HasList=0x10;
        /// <summary>
        /// Files below this size and with no other reason to keep a name get none stored, so Build
        /// can never list them in Top.
        /// </summary>
        private const long NameThreshold=256*1024; // keep names of files >= 256 KB (for Top N)
        /// <summary>
        /// Records below 24 are skipped as reserved system records; record 5 is the NTFS root
        /// directory, where the path walk starts.
        /// </summary>
        private const int FirstUserRecord=24, RootRecord=5;

        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        private static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr sec,uint disp,uint flags,IntPtr tmpl);
        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern bool ReadFile(SafeFileHandle h,byte[] buf,int toRead,out int read,IntPtr ov);
        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern bool SetFilePointerEx(SafeFileHandle h,long dist,out long newPos,int method);

        // Rebuilds 'root' from the NTFS Master File Table. Returns null (with 'why') if the
        // fast route does not work; the caller then uses the regular file-by-file scan.
        public static Result Scan(Node root,int maxTop,Func<bool> cancelled,Progress progress,out string why)
        {
            why=null;
            string full,drv;
            try{ full=Path.GetFullPath(root.FullPath); drv=Path.GetPathRoot(full);}
            catch{ why="unusual path"; return null;}
            // "C:\" passes; a UNC root such as "\\server\share" fails because its second character
            // is a backslash.
            if(drv==null || drv.Length<2 || drv[1]!=':'){ why="not a local drive"; return null;}
            try{ var di=new DriveInfo(drv); if(di.DriveFormat!="NTFS"){ why="the drive is "+di.DriveFormat+", not NTFS"; return null;}}
            catch{ why="drive unavailable"; return null;}

            // Opens a volume path like \\.\C: with GENERIC_READ, read and write sharing, and
            // OPEN_EXISTING.
            SafeFileHandle h=CreateFile(@"\\.\"+drv.Substring(0,2),0x80000000,3,IntPtr.Zero,3,0,IntPtr.Zero);
            using(h){
                // The error code is not inspected, so every open failure is reported with this
                // text.
                if(h.IsInvalid){ why="needs Administrator"; return null;}
                // Any exception while reading becomes the reason, so the caller can fall back.
                try{ return new Reader(h,cancelled,progress).Run(root,full,drv,maxTop,out why);}
                catch(Exception ex){ why=ex.Message; return null;}
            }
        }

        public class Result
        {
            /// <summary>
            /// CloudBytes sums files flagged Cloud; those files are left out of folder sizes and of
            /// Files.
            /// </summary>
            public long CloudBytes; public long Files;
            public List<BigFile> Top=new List<BigFile>();
        }

        /// <summary>
        /// Holds the per-record state of one scan; Run fills the arrays and then calls Build, which
        /// reads them.
        /// </summary>
        private class Reader
        {
            private readonly SafeFileHandle h;
            private readonly Func<bool> cancelled;
            private readonly Progress progress;
            private byte[] rd;     // read buffer (bulk MFT reads)
            /// <summary>
            /// n starts as the MFT record count and is lowered if fewer records were read; parent,
            /// size, mtime, fl and names are all indexed by record number.
            /// </summary>
            private int recSize; private long cluster; private int n;
            private int[] parent; private long[] size; private long[] mtime;
            private byte[] fl;    // flags
            private string[] names;

            public Reader(SafeFileHandle h,Func<bool> cancelled,Progress progress)
            {
                this.h=h; this.cancelled=cancelled; this.progress=progress;
            }

            /// <summary>
            /// Fields are little-endian; U16 assembles the two bytes explicitly.
            /// </summary>
            private static int U16(byte[] b,int o){return b[o]|(b[o+1]<<8);}
            private static uint U32(byte[] b,int o){return BitConverter.ToUInt32(b,o);}
            private static long I64(byte[] b,int o){return BitConverter.ToInt64(b,o);}

            private void ReadAt(long pos,byte[] buf,int len)
            {
                // Method 0 seeks from the start of the volume; a short read is treated as an
                // error.
                long p; if(!SetFilePointerEx(h,pos,out p,0)) throw new IOException("seek failed");
                int r; if(!ReadFile(h,buf,len,out r,IntPtr.Zero) || r!=len) throw new IOException("read failed");
            }
            // Applies the per-sector update sequence; returns false if the record is damaged.
            private bool Fixup(byte[] b,int o)
            {
                // Every valid MFT record begins with the ASCII signature FILE.
                if(b[o]!='F'||b[o+1]!='I'||b[o+2]!='L'||b[o+3]!='E') return false;
                int usaOff=U16(b,o+4),usaCnt=U16(b,o+6);
                // usaCnt includes the sequence number itself, so a 1024-byte record with 512-byte
                // sectors has usaCnt 3.
                if(usaCnt<2 || usaOff+usaCnt*2>recSize) return false;
                // step is the sector size inside the record, e.g. 1024/(3-1)=512.
                int step=recSize/(usaCnt-1); int seq=U16(b,o+usaOff);
                for(int i=1;i<usaCnt;i++){
                    // The last two bytes of each sector hold the sequence number on disk, e.g.
                    // o+510 for i=1; the real bytes are restored from the array.
                    int e=o+i*step-2;
                    // A mismatch means a sector was not written with the rest of the record.
                    if(U16(b,e)!=seq) return false;
                    b[e]=b[o+usaOff+i*2]; b[e+1]=b[o+usaOff+i*2+1];
                }
                return true;
            }
            // Decodes a non-resident attribute's run list into (lcn,len) cluster pairs.
            private static List<long[]> Runs(byte[] b,int p,int end)
            {
                var res=new List<long[]>(); long lcn=0;
                // A zero header byte ends the run list.
                while(p<end && b[p]!=0){
                    // The low nibble gives the size of the length field and the high nibble the
                    // size of the offset field.
                    int lenSz=b[p]&0x0F, offSz=b[p]>>4; p++;
                    if(lenSz==0||lenSz>8||offSz>8) throw new IOException("bad run list");
                    long len=0; for(int i=0;i<lenSz;i++) len|=((long)b[p+i])<<(8*i); p+=lenSz;
                    if(offSz==0) res.Add(new long[]{-1,len}); // sparse
                    else{
                        long off=0; for(int i=0;i<offSz;i++) off|=((long)b[p+i])<<(8*i);
                        // Offsets are signed and relative to the previous run's cluster, e.g. a
                        // one-byte 0xF0 becomes -16.
                        if(offSz<8 && (b[p+offSz-1]&0x80)!=0) off|=-1L<<(8*offSz);
                        p+=offSz; lcn+=off; res.Add(new long[]{lcn,len});
                    }
                }
                return res;
            }

            public Result Run(Node root,string full,string drv,int maxTop,out string why)
            {
                why=null;
                // -- Boot sector --
                byte[] boot=new byte[4096]; ReadAt(0,boot,boot.Length);
                // The OEM identifier starts at byte 3 of the boot sector.
                if(Encoding.ASCII.GetString(boot,3,4)!="NTFS") throw new IOException("not NTFS");
                int bytesPerSector=U16(boot,11); int spc=boot[13];
                // Values above 128 are a negative power of two, e.g. 244 gives 1<<12 sectors.
                long sectorsPerCluster=spc<=128? spc : (1L<<(256-spc));
                cluster=bytesPerSector*sectorsPerCluster;
                long mftStart=I64(boot,0x30)*cluster;              // $MFT start
                // A negative value means 2^-cpr bytes per record, e.g. -10 gives 1024.
                int cpr=(sbyte)boot[0x40];
                recSize=cpr>0 ? (int)(cpr*cluster) : (1<<(-cpr));  // 1024 usual
                if(cluster<=0 || recSize<512 || recSize>65536) throw new IOException("unexpected NTFS layout");
                // -- Record 0 ($MFT) gives us the extents of the file itself --
                byte[] r=new byte[(int)Math.Max(recSize,cluster)];
                ReadAt(mftStart,r,r.Length);
                if(!Fixup(r,0)) throw new IOException("MFT record 0 unreadable");
                List<long[]> runs=null; long mftBytes=0;
                // The offset of the first attribute is stored at 0x14 in the record header.
                int ao=U16(r,0x14);
                while(ao+16<=recSize){
                    uint at=U32(r,ao); int len=(int)U32(r,ao+4);
                    if(at==0xFFFFFFFF||len<=0) break;
                    // Type 0x80 is $DATA; byte 8 non-zero means non-resident and byte 9 zero means
                    // unnamed.
                    if(at==0x80 && r[ao+8]!=0 && r[ao+9]==0){ // unnamed non-resident $DATA
                        // 0x30 holds the real data size and 0x20 the offset of the run list within
                        // the attribute.
                        mftBytes=I64(r,ao+0x30); runs=Runs(r,ao+U16(r,ao+0x20),ao+len); break;
                    }
                    ao+=len;
                }
                if(runs==null || mftBytes<=0) throw new IOException("MFT data not found");
                // If record 0's run list does not cover the whole MFT, leave it to the
                // file-by-file scan.
                if(runs.Sum(x=>x[1])*cluster < mftBytes) throw new IOException("MFT too fragmented for fast read");
                // Any partial record at the end of the data is not counted.
                long totalRecords=mftBytes/recSize;
                // The limit keeps n within an int and bounds the five arrays.
                if(totalRecords>=1L<<30) throw new IOException("MFT too large");
                n=(int)totalRecords;

                parent=new int[n]; size=new long[n]; mtime=new long[n]; fl=new byte[n]; names=new string[n];
                // Bulk read buffer (whole clusters, several MB).
                int readChunk=(int)Math.Max(cluster,8L*1024*1024/cluster*cluster); rd=new byte[readChunk];
                // Buffer that always holds whole records: leftover + freshly read data.
                byte[] buf=new byte[readChunk+recSize]; int bufLen=0, idx=0;
                long done=0;
                foreach(var run in runs)
                {
                    // Sparse extents have no location, so the fast route gives up.
                    if(run[0]<0) throw new IOException("sparse MFT");
                    long pos=run[0]*cluster, toRead=run[1]*cluster;
                    // Stops at n even if the last run extends past the MFT's data size.
                    while(toRead>0 && idx<n){
                        if(cancelled()){ why="cancelled"; return null;}
                        int got=(int)Math.Min(readChunk,toRead);
                        ReadAt(pos,rd,got);
                        Buffer.BlockCopy(rd,0,buf,bufLen,got);
                        pos+=got; toRead-=got; done+=got; bufLen+=got;
                        int end=bufLen,cur=0;
                        // Records are parsed in on-disk order, so idx equals the record number
                        // that base references and parent links point at.
                        while(end-cur>=recSize && idx<n){ Parse(buf,cur,idx); cur+=recSize; idx++;}
                        bufLen=end-cur;
                        // The incomplete tail moves to the front and is finished by the next read.
                        if(bufLen>0) Buffer.BlockCopy(buf,cur,buf,0,bufLen);
                        progress(idx,0,"Reading the drive's file index (fast mode)…  "+(100*done/Math.Max(1,mftBytes))+"%");
                    }
                }
                // If the runs held fewer records than the data size implied, later stages only
                // look at those read.
                if(idx<n) n=idx;

                return Build(root,full,drv,maxTop,out why);
            }

            private void Parse(byte[] b,int o,int idx)
            {
                // Damaged records are skipped and their slots stay zero.
                if(!Fixup(b,o)) return;
                // Header flags at 0x16: bit 1 marks in use, bit 2 a directory.
                int fl0=U16(b,o+0x16);
                if((fl0&1)==0) return; // not in use
                // The low 48 bits are a record number; non-zero means an extension record whose
                // attributes are credited to its base record.
                long baseRef=I64(b,o+0x20)&0xFFFFFFFFFFFFL;
                bool isBase=baseRef==0;
                if(!isBase && baseRef>=n) return;
                int idxBase=isBase? idx : (int)baseRef;
                // Only base records set InUse and Dir.
                if(isBase){ fl[idxBase]|=InUse; if((fl0&2)!=0) fl[idxBase]|=Dir; }

                int nameAt=-1, nameLen=0;
                int ao=o+U16(b,o+0x14);
                // Parsing is bounded by the bytes-in-use value at 0x18 and by the record size.
                int lim=o+Math.Min(recSize,(int)U32(b,o+0x18));
                while(ao+16<=lim){
                    uint at=U32(b,ao);
                    if(at==0xFFFFFFFF) break;
                    int alen=(int)U32(b,ao+4);
                    // A zero or overrunning attribute length ends parsing of this record.
                    if(alen<=0 || ao+alen>lim) break;
                    bool nonres=b[ao+8]!=0;
                    int cs=ao+U16(b,ao+0x14);
                    switch(at)
                    {
                        case 0x10: // $STANDARD_INFORMATION
                            if(!nonres){
                                // Offset 8 is the modification time and 0x20 the file attributes;
                                // the mask tests OFFLINE and RECALL_ON_DATA_ACCESS.
                                mtime[idxBase]=I64(b,cs+8);
                                uint a2=U32(b,cs+0x20);
                                if((a2 & 0x00401000)!=0) fl[idxBase]|=Cloud;
                            }
                            break;
                        // An attribute list means the file spans several records; it forces the
                        // name to be kept.
                        case 0x20: fl[idxBase]|=HasList; break;
                        case 0x30: // $FILE_NAME
                            // The first resident name outside the DOS 8.3 namespace (2) wins; a
                            // non-zero parent blocks later ones. The parent reference is at 0, the
                            // length at 0x40 and the UTF-16 name at 0x42.
                            if(!nonres && parent[idxBase]==0 && b[cs+0x41]!=2){
                                parent[idxBase]=(int)(I64(b,cs)&0xFFFFFFFFFFFFL);
                                nameLen=b[cs+0x40]; nameAt=cs+0x42;
                            }
                            break;
                        case 0x80: // $DATA
                            if(b[ao+9]!=0) break; // named streams (ADS) don't add allocated space
                            // For a resident value, the length at 0x10 is added.
                            if(!nonres){ size[idxBase]+=U32(b,ao+0x10); break;} // resident
                            // Only the extent starting at VCN 0 carries the allocated size at
                            // 0x28, so extents in other records are not counted twice.
                            if(I64(b,ao+0x10)==0) size[idxBase]+=I64(b,ao+0x28); // allocated size of all extents
                            break;
                        case 0xC0: // $REPARSE_POINT
                            if(!nonres){
                                uint tag=U32(b,cs);
                                // These two tags mark mount points and symbolic links.
                                if(tag==0xA0000003 || tag==0xA000000C) fl[idxBase]|=Link; // mount point, symlink
                            }
                            break;
                    }
                    ao+=alen;
                }
                // Directories are always named; files are named when big enough to matter or flagged.
                if(nameAt>=0 && ((fl[idxBase]&Dir)!=0 || !isBase || (fl[idxBase]&HasList)!=0 || size[idxBase]>=NameThreshold))
                    names[idxBase]=Encoding.Unicode.GetString(b,nameAt,nameLen*2);
            }
            private Result Build(Node root,string full,string drv,int maxTop,out string why)
            {
                why=null;
                // -- Build the directory tree from parent links --
                var first=new int[n]; var nxt=new int[n];            // 0 = none
                for(int idx=FirstUserRecord;idx<n;idx++)
                {
                    // Only named, in-use directories that are not links become tree folders, so
                    // links get no Node and are not descended into.
                    if((fl[idx]&(InUse|Dir|Link))!=(InUse|Dir) || names[idx]==null) continue;
                    int p=parent[idx];
                    // The root directory records itself as its parent; p==idx keeps it from
                    // becoming its own child.
                    if(p<=0 || p>=n || p==idx) continue;
                    nxt[idx]=first[p]; first[p]=idx+1;
                }
                // Find the subtree we were asked to scan (usually the whole volume).
                int cur=RootRecord;
                // For "C:\Data\Logs" with drive "C:\" the segments are Data and Logs, matched
                // case-insensitively.
                string rel=full.Substring(drv.Length);
                foreach(string seg in rel.Split(new[]{'\\'},StringSplitOptions.RemoveEmptyEntries))
                {
                    int found=-1, e=first[cur]-1;
                    while(e>=0){ if(string.Equals(names[e],seg,StringComparison.OrdinalIgnoreCase)){found=e;break;} e=nxt[e]-1;}
                    // A segment absent from the child list, such as a link folder, ends the fast
                    // route.
                    if(found<0) throw new IOException("folder not found in the index");
                    cur=found;
                }
                var nodeOf=new Node[n];
                // nodeOf maps each attached directory record to its Node so files can find their
                // folder.
                Attach(cur,root,first,nxt,nodeOf);

                // -- Files: attach to their folder, tally bytes (and mtimes for Top N) --
                var res=new Result();
                var keep=new List<int>();
                long doneBytes=0;
                for(int idx=FirstUserRecord;idx<n;idx++)
                {
                    // Only in-use records that are not directories count as files.
                    if((fl[idx]&(InUse|Dir))!=InUse) continue;
                    int p=parent[idx];
                    if(p<=0 || p>=n) continue;
                    var folder=nodeOf[p];
                    // A parent without a Node is outside the subtree or not an attached folder.
                    if(folder==null) continue; // outside the scanned folder
                    if((fl[idx]&Cloud)!=0){ res.CloudBytes+=size[idx]; continue;} // OneDrive etc. - occupies no local space
                    folder.Size+=size[idx]; folder.FileCount++; res.Files++; doneBytes+=size[idx];
                    // Only files that kept a name and have a size can appear in Top.
                    if(names[idx]!=null && size[idx]>0) keep.Add(idx);
                    // Reports progress once every 65,536 records.
                    if((idx&0xFFFF)==0) progress(res.Files,doneBytes,"Adding up folder sizes…");
                }
                // Folder totals so far hold only their own files; Sum adds the subfolders.
                Sum(root);
                foreach(int idx in keep.OrderByDescending(i=>size[i]).Take(maxTop))
                {
                    // FromFileTime throws on out-of-range times, which then show as
                    // DateTime.MinValue.
                    DateTime m; try{ m=DateTime.FromFileTime(mtime[idx]);}catch{ m=DateTime.MinValue;}
                    res.Top.Add(new BigFile{Path=Path.Combine(nodeOf[parent[idx]].FullPath,names[idx]),Size=size[idx],Modified=m});
                }
                progress(res.Files,doneBytes,"Done");
                return res;
            }
            // Creates the folder nodes below 'node' from the child lists.
            private void Attach(int idx,Node node,int[] first,int[] nxt,Node[] nodeOf)
            {
                nodeOf[idx]=node;
                // Walks the child list, undoing the +1 encoding.
                for(int c=first[idx]-1;c>=0;c=nxt[c]-1)
                {
                    var ch=new Node{Name=names[c],FullPath=Path.Combine(node.FullPath,names[c]),Parent=node};
                    node.Children.Add(ch);
                    // Recursion depth equals the folder depth below the scanned folder.
                    Attach(c,ch,first,nxt,nodeOf);
                }
            }
            /// <summary>
            /// Post-order: each child's total is complete before it is added to its parent.
            /// </summary>
            private static void Sum(Node n){foreach(var c in n.Children){Sum(c);n.Size+=c.Size;n.FileCount+=c.FileCount;}}
        }
    }
}
