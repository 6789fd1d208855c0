// Stand-in for the programs that BELVEVEXService keeps running (the product's web server and agent),
// which are not in this repository: it waits until it is killed and does nothing else.
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
