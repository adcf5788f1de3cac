/*
 * Reads a fixed meter over a serial port through one shared command object and turns its daily log
 * into two report workbooks, one for heat and one for hot water. A report first reads the monthly
 * target day, then CalculateRange turns today's date and that day into a starting log offset and a
 * record count. The report methods then read one register at a time through the
 * GetLogLastEntryPastAbs wrappers, derive per-row differences, totals and averages, and read a
 * second pair of records from another logger. Finally they send every list, reversed by
 * ToObjectList, to anchored cells of a template. InitCommand must have run before any read,
 * because every read goes through the static mc603Command.
 */
using Keystone.Meters;
using Keystone.Utilities;
using ReportMC603.Common.ExcelExport;
using ReportMC603.Common;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using Keystone.Utilities.Registers;
using System.Threading;

namespace ReportMC603.MC603
{
    /// <summary>
    /// Holds no instance state; all meter access goes through the static command, so several
    /// instances share one serial connection.
    /// </summary>
    class clsMain
    {
        /// <summary>
        /// Shared by every instance and created only once, by InitCommand; while it is null, each
        /// read throws, and the callers' catch blocks turn that into a false result with the
        /// exception text.
        /// </summary>
        public static Keystone.Meters.MC603 mc603Command = null;

        /// <summary>
        /// Does nothing when the command already exists, so calling it again keeps the existing
        /// connection and its settings.
        /// </summary>
        public void InitCommand()
        {
            try
            {
                if (mc603Command == null)
                {
                    // The port, speed and other connection settings are fixed here, so a meter on
                    // another port needs this line changed.
                    mc603Command = new Keystone.Meters.MC603("COM1", 1200, (byte)3, 3000, StopBits.Two);
                    // Runs only for a newly created command, right after construction, so every
                    // later request uses this address.
                    mc603Command.SetBasicAddress(63);
                }
                
            }
            catch (Exception ex)
            {
                // Failure is only shown to the user; mc603Command stays null, and every later read
                // then fails inside its own try block.
                MessageBox.Show("Init Command failed!\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true with the day from the meter, or false with the exception text and stack; on
        /// failure the out value stays 0.
        /// </summary>
        public bool GetTargetDate1Monthly(out ushort TargetDate1Monthly, out string ErrorMessage, out string StackTraceIfError)
        {
            ErrorMessage = "";
            StackTraceIfError = "";
            TargetDate1Monthly = (ushort)0;

            try
            {
                KmpRegister reg;
                // A single register read; any communication error surfaces as an exception and
                // lands in the catch below.
                mc603Command.GetRegister(MC603Registers.TargetDate1Monthly, out reg);
                // The decimal is cast straight to ushort, so a fractional part is dropped.
                TargetDate1Monthly = (ushort)KmpRegisterConversion.ConvertToDecimal(reg);
            }
            catch (Exception Ex)
            {
                ErrorMessage = Ex.Message;
                StackTraceIfError = Ex.StackTrace;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works out which daily log records cover the last complete period that ends the day
        /// before the target day, in two passes. The first pass estimates a start offset and count
        /// from calendar arithmetic and pads up to three extra newer records. The second pass reads
        /// the timestamps of that padded range and keeps only the records whose stamps fall inside
        /// the period. It returns false when the arithmetic throws or the timestamp read fails.
        /// </summary>
        public bool CalculateRange(ushort TargetDate1Monthly, out ushort bytFromRecord, out ushort bytNumberOfRecords)
        {
            bool bSuccess = true;
            // These defaults are what the caller gets when the calculation throws before assigning
            // them.
            bytFromRecord = (ushort)1;
            bytNumberOfRecords = (ushort)1;
            DateTime PreviousEnd, End;

            try
            {
                // The local time is read once here and again when End is built below, so the two
                // parts could disagree if the call runs across midnight.
                DateTime Today = DateTime.Now;

                // This branch is taken when the target day has already been reached this month,
                // for example on the 25th with target 20.
                if (Today.Day >= TargetDate1Monthly)// e.g. Today.Day == 20 == TargetDate1Monthly
                {
                    //e.g 20th - 20th + 1 == 1st
                    bytFromRecord = (ushort)(Today.Day - TargetDate1Monthly + 1);
                    // Stepping back by Day days always lands on the last day of the previous
                    // month, whose Day is that month's length.
                    Today = Today.AddDays(-Today.Day);// Today == last day of the previous month
                    bytNumberOfRecords = (byte)Today.Day;// e.g. 31
                }
                else
                {//e.g Today.Day == 16
                    // The days so far this month, for example 16, are the first part of the
                    // offset; the remainder of the previous month past the target is added next.
                    bytFromRecord = (ushort)Today.Day;
                    Today = Today.AddDays(-Today.Day);// Today == last day of the previous month
                    bytFromRecord += (ushort)(Today.Day - TargetDate1Monthly + 1);//bytFromRecord = 16 + 31 - 20 + 1 == 28
                    // A second step back gives the last day of the month before the previous one,
                    // whose length becomes the count; for example, on 16 March the count is 31 for
                    // January.
                    Today = Today.AddDays(-Today.Day);// == last day of the second last month
                    bytNumberOfRecords = (byte)Today.Day;// e.g. 30
                }
            }
            catch
            {
                // A failure here still lets End be computed, but the timestamp read below is
                // skipped and the method returns false.
                bSuccess = false;
            }

            // End starts at 12:00 today, so the window test in the loop below compares log stamps
            // against noon rather than midnight.
            End = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 12, 0, 0);

            // The same test as above picks whether the period closes this month or last month.
            if (End.Day >= TargetDate1Monthly)
            {
                // Moves End to the target day of the current month; for example, on 25 March with
                // target 20 this gives 20 March 12:00.
                End = End.AddDays(TargetDate1Monthly - End.Day);// e.g. 20
                // One month and one day before the target day; with target 20 in March this is 19
                // February 12:00, the lower bound of the window.
                PreviousEnd = End.AddMonths(-1).AddDays(-1);
                // The upper bound becomes the day before the target, for example 19 March 12:00.
                End = End.AddDays(-1);// e.g. 19
            }
            else
            {
                // Used when the target day has not yet come this month; on 16 March this gives the
                // last day of February.
                End = End.AddDays(-End.Day);// last day of the previous month
                // Shifts from the month's last day to its target day; for a 28-day February and
                // target 20, this is AddDays(-8), giving 20 February.
                End = End.AddDays(TargetDate1Monthly - End.Day);
                PreviousEnd = End.AddMonths(-1).AddDays(-1);
                End = End.AddDays(-1);
            }

            // The padding and timestamp read run only when the arithmetic above succeeded.
            if (bSuccess)
            {
                bool OutOfRange = false;
                if (bytFromRecord > 1)
                {
                    // Widens the range by up to three newer records so that a slightly shifted log
                    // still covers the window; from 6 with count 28 gives 3 and 31, and from 2
                    // gives 1 and count plus one.
                    ushort iAdded = Math.Min((ushort)3, (ushort)(bytFromRecord - 1));
                    bytNumberOfRecords += iAdded;
                    bytFromRecord-=(ushort)iAdded;
                }

                OutOfRange = false;
                List<DateTime> listTimeStamps;
                byte UnitId;
                string ErrorMessage;
                string StackTraceIfError;
                // Reads the timestamps of the padded range from the same logger and register that
                // the report methods use for their row dates.
                bSuccess = GetLogLastEntryPastAbs((byte)4, //LoggerType
                    (ushort)1003, //Date register
                    bytFromRecord, //Read from this entry number
                    bytNumberOfRecords, //Number of log entries to read
                    out listTimeStamps, //TimeStamps
                    out UnitId,
                    ref OutOfRange,
                    out ErrorMessage,
                    out StackTraceIfError);

                // Whenever the timestamps came back, also fewer than requested from a short
                // archive, records are trimmed to those strictly between PreviousEnd and End, so
                // bytFromRecord does not stay where the padding left it.
                if (bSuccess)
                {
                    // The count is rebuilt from scratch. For example, if the padded range starts
                    // at 3 and indices 3 through 30 fall inside the window, the result is offset 6
                    // and count 28, the values from before padding.
                    bytNumberOfRecords = 0;
                    // -1 marks "no record inside the window yet"; if no stamp matches, the offset
                    // stays at its padded value and the count becomes 0.
                    int dayIndexOffset = -1;
                    for (int i = 0; i < listTimeStamps.Count; i++)
                    {
                        DateTime currentDt = listTimeStamps[i];
                        // Both bounds are exclusive, so a stamp exactly at PreviousEnd or End is
                        // not counted.
                        if (End > currentDt && currentDt > PreviousEnd)
                        {
                            if (dayIndexOffset == -1)
                            {
                                // Only the first match sets the offset shift, so the records
                                // inside the window are taken to be contiguous from that index;
                                // matches after a gap are still counted but not re-anchored.
                                dayIndexOffset = i;
                            }

                            bytNumberOfRecords++;
                        }
                    }
                    if (dayIndexOffset != -1)
                        bytFromRecord += (ushort)dayIndexOffset;
                }
                else
                {
                    // On a failed read, the count becomes however many stamps came back before the
                    // failure, and the method returns false.
                    bytNumberOfRecords = (ushort)listTimeStamps.Count;
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Builds the heat report. It reads the per-day records selected by CalculateRange from
        /// logger 4, derives per-day volume changes and the related differences, totals and
        /// averages, then reads the two lowest-offset records of logger 3 and their differences. It
        /// writes everything plus textInput to the heat template. Each step runs only while every
        /// earlier step succeeded, and any exception becomes false with its message and stack.
        /// </summary>
        public bool CreateReportHeat(List<ExcelColumn> textInput, out string ErrorMessage, out string StackTraceIfError)
        {
            ErrorMessage = "";
            StackTraceIfError = "";

            bool bSuccess = true;

            try
            {
                ushort bytFromRecord = 1;
                ushort bytNumberOfRecords = 1;
                ushort TargetDate1Monthly = 0;
                // The target day feeds CalculateRange, so the two calls must run in this order.
                if (bSuccess) bSuccess = GetTargetDate1Monthly(out TargetDate1Monthly, out ErrorMessage, out StackTraceIfError);
                // A false here leaves ErrorMessage as the earlier successful call set it, that is,
                // empty.
                if (bSuccess) bSuccess = CalculateRange(TargetDate1Monthly, out bytFromRecord, out bytNumberOfRecords);

                List<DateTime> arrHHR_LogData = new List<DateTime>();
                List<decimal> arrVolumeHeat_Element0Data = new List<decimal>();
                List<decimal> arrVolumeHeat_Element1Data = new List<decimal>();
                List<decimal> arrVolumeHeat_Element2Data = new List<decimal>();
                List<decimal> arrEnergyHeat_Element0Data = new List<decimal>();
                List<decimal> arrEnergyHeat_Element1Data = new List<decimal>();
                List<decimal> arrT1Data = new List<decimal>();
                List<decimal> arrT2Data = new List<decimal>();
                List<decimal> arrError1Data = new List<decimal>();
                bool OutOfRange = false;
                byte UnitId;
                // The timestamps fix the row count: every list below is indexed by position within
                // these rows.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 1003, bytFromRecord, bytNumberOfRecords, out arrHHR_LogData, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                // Read from one offset lower and one record longer, so for row i the list holds
                // offset from-1+i at [i] and offset from+i at [i+1]; the loop subtracts these two
                // neighbours.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 60, (ushort)(bytFromRecord - 1), (ushort)(bytNumberOfRecords + 1), out arrVolumeHeat_Element0Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 68, (ushort)(bytFromRecord - 1), (ushort)(bytNumberOfRecords + 1), out arrVolumeHeat_Element1Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 69, (ushort)(bytFromRecord - 1), (ushort)(bytNumberOfRecords + 1), out arrVolumeHeat_Element2Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                // These registers start at offset from-1 with the plain count, so row i pairs the
                // timestamp at offset from+i with the value from offset from-1+i.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 379, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrEnergyHeat_Element0Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 380, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrEnergyHeat_Element1Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 505, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrT1Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 506, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrT2Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 99, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrError1Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                
                List<decimal> VolumeHeat_Element0 = new List<decimal>();
                List<decimal> VolumeHeat_Element1 = new List<decimal>();
                List<decimal> VolumeHeat_Element2 = new List<decimal>();
                List<string> Error = new List<string>();
                List<decimal> arrV_Diff = new List<decimal>();
                List<decimal> arrT_Diff = new List<decimal>();
                List<decimal> arrHours = new List<decimal>();
                List<decimal> arrTotalV_In = new List<decimal>();
                List<decimal> arrTotalV_InRe = new List<decimal>();
                List<decimal> arrTotalV_InSup = new List<decimal>();
                List<decimal> arrTotalV_Diff = new List<decimal>();
                List<decimal> arrTavT = new List<decimal>();
                List<decimal> arrTavP = new List<decimal>();
                List<decimal> arrTavDiff = new List<decimal>();
                List<decimal> arrAveT1 = new List<decimal>();
                List<decimal> arrAveT2 = new List<decimal>();
                List<decimal> arrTotalHours = new List<decimal>();
                // Skipped after any failed read, so the lists stay empty and the report block
                // below is skipped as well.
                if (bSuccess)
                {
                    // If any register list is shorter than the timestamp list needs (Count+1 for
                    // the three above, Count for the rest), indexing throws and the outer catch
                    // returns false.
                    for (int i = 0; i < arrHHR_LogData.Count; i++)
                    {
                        // The value at the lower offset minus the one at the next offset; for
                        // example, readings 1250 and 1200 give 50 for that row.
                        VolumeHeat_Element0.Add(arrVolumeHeat_Element0Data[i] - arrVolumeHeat_Element0Data[i + 1]);
                        VolumeHeat_Element1.Add(arrVolumeHeat_Element1Data[i] - arrVolumeHeat_Element1Data[i + 1]);
                        VolumeHeat_Element2.Add(arrVolumeHeat_Element2Data[i] - arrVolumeHeat_Element2Data[i + 1]);
                        // Per-row difference of the two derived volume columns from registers 68
                        // and 69.
                        arrV_Diff.Add(VolumeHeat_Element1[i] - VolumeHeat_Element2[i]);
                        // Per-row difference of the raw values of registers 379 and 380, not of
                        // differences.
                        arrT_Diff.Add(arrEnergyHeat_Element0Data[i] - arrEnergyHeat_Element1Data[i]);
                        // Each row counts as 24 hours, so the hours total below is simply 24 times
                        // the row count.
                        arrHours.Add(24);
                        // The logged value is turned into text first, so the string overload
                        // parses it back to an integer and labels it.
                        Error.Add(MC603InfoCodeToString(arrError1Data[i].ToString()));
                    }
                    // Each total or average is wrapped in a one-element list because the export
                    // takes columns of values.
                    arrTotalV_In.Add(ArrayTotalDec(VolumeHeat_Element0));
                    arrTotalV_InRe.Add(ArrayTotalDec(VolumeHeat_Element1));
                    arrTotalV_InSup.Add(ArrayTotalDec(VolumeHeat_Element2));
                    // Equal to the sum of the per-row arrV_Diff values, computed here from the two
                    // totals.
                    arrTotalV_Diff.Add(arrTotalV_InRe[0] - arrTotalV_InSup[0]);
                    // Averages use every value that was read, so rows have equal weight; an empty
                    // list averages to 0.
                    arrTavT.Add(ArrayAverageDec(arrEnergyHeat_Element0Data));
                    arrTavP.Add(ArrayAverageDec(arrEnergyHeat_Element1Data));
                    arrTavDiff.Add(arrTavT[0] - arrTavP[0]);
                    arrAveT1.Add(ArrayAverageDec(arrT1Data));
                    arrAveT2.Add(ArrayAverageDec(arrT2Data));
                    arrTotalHours.Add(ArrayTotalDec(arrHours));
                }

                //2nd Time Interval: 
                List<DateTime> arrHHR_LogData_two1 = new List<DateTime>();
                List<decimal> arrVolumeHeat_Element0Data_two1 = new List<decimal>();
                List<decimal> arrVolumeHeat_Element1Data_two1 = new List<decimal>();
                List<decimal> arrVolumeHeat_Element2Data_two1 = new List<decimal>();
                List<decimal> arrEnergyHeat_Element0Data_two1 = new List<decimal>();
                // The second section switches to logger 3 and the two records at offsets 0 and 1,
                // independent of the range computed above.
                bytFromRecord = 0;//// Today
                bytNumberOfRecords = 2;//// number of records to read, from Today backwards, Today is the 0th record
                // From here on, only the two newest rows of logger 3 are read, for timestamps and
                // four registers.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 1003, bytFromRecord, bytNumberOfRecords, out arrHHR_LogData_two1, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 60, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrVolumeHeat_Element0Data_two1, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 68, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrVolumeHeat_Element1Data_two1, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 69, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrVolumeHeat_Element2Data_two1, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                // Register 1004 is read only here; its change across the two records is checked
                // against the hours total at the end.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 1004, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrEnergyHeat_Element0Data_two1, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);

                string CustomerNo = "";
                // Read after the log data so that a failed log read skips this request as well.
                if (bSuccess) bSuccess = ReadCustomerNo(out CustomerNo, out ErrorMessage, out StackTraceIfError);

                List<DateTime> arrHHR_LogData_two = new List<DateTime>();
                List<decimal> arrVolumeHeat_Element0Data_two = new List<decimal>();
                List<decimal> arrVolumeHeat_Element1Data_two = new List<decimal>();
                List<decimal> arrVolumeHeat_Element2Data_two = new List<decimal>();
                List<decimal> arrEnergyHeat_Element0Data_two = new List<decimal>();
                List<decimal> arrVolumeHeat_Element0_two = new List<decimal>();
                List<decimal> arrVolumeHeat_Element1_two = new List<decimal>();
                List<decimal> arrVolumeHeat_Element2_two = new List<decimal>();
                List<decimal> arrEnergyHeat_Element0_two = new List<decimal>();
                if (bSuccess)
                {
                    // Copies the two rows one by one; the copies and the originals hold the same
                    // values.
                    for (int i = 0; i < arrHHR_LogData_two1.Count; i++)
                    {
                        arrHHR_LogData_two.Add(arrHHR_LogData_two1[i]);
                        arrVolumeHeat_Element0Data_two.Add(arrVolumeHeat_Element0Data_two1[i]);
                        arrVolumeHeat_Element1Data_two.Add(arrVolumeHeat_Element1Data_two1[i]);
                        arrVolumeHeat_Element2Data_two.Add(arrVolumeHeat_Element2Data_two1[i]);
                        arrEnergyHeat_Element0Data_two.Add(arrEnergyHeat_Element0Data_two1[i]);

                    }
                    // ArrayDifference returns element 0 minus element 1 only when exactly two
                    // records came back, and 0 otherwise.
                    arrVolumeHeat_Element0_two.Add(ArrayDifference(arrVolumeHeat_Element0Data_two1));
                    arrVolumeHeat_Element1_two.Add(ArrayDifference(arrVolumeHeat_Element1Data_two1));
                    arrVolumeHeat_Element2_two.Add(ArrayDifference(arrVolumeHeat_Element2Data_two1));
                    arrEnergyHeat_Element0_two.Add(ArrayDifference(arrEnergyHeat_Element0Data_two1));
                }

                if (bSuccess)
                {
                    List<string> customerInfo = new List<string>() { CustomerNo };

                    // Each column is anchored at a fixed cell of the template, so the order of
                    // entries does not matter, but the anchors must match the template layout.
                    List<ExcelColumn> reportData = new List<ExcelColumn>()
                    {
                        {new ExcelColumn(ToObjectList(arrHHR_LogData),"A12")},
                        {new ExcelColumn(ToObjectList(VolumeHeat_Element0),"I12")},
                        {new ExcelColumn(ToObjectList(VolumeHeat_Element1),"O12")},
                        {new ExcelColumn(ToObjectList(VolumeHeat_Element2),"U12")},
                        {new ExcelColumn(ToObjectList(arrV_Diff),"AA12")},
                        {new ExcelColumn(ToObjectList(arrEnergyHeat_Element0Data),"AG12")},
                        {new ExcelColumn(ToObjectList(arrEnergyHeat_Element1Data),"AK12")},
                        {new ExcelColumn(ToObjectList(arrT_Diff),"AO12")},
                        {new ExcelColumn(ToObjectList(arrT1Data),"AS12")},
                        {new ExcelColumn(ToObjectList(arrT2Data),"AV12")},
                        {new ExcelColumn(ToObjectList(arrHours),"AY12")},
                        {new ExcelColumn(ToObjectList(Error),"BE12")},
                        {new ExcelColumn(ToObjectList(arrTotalV_In),"I43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InRe),"O43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InSup),"U43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_Diff),"AA43")},
                        {new ExcelColumn(ToObjectList(arrTavT),"AG44")},
                        {new ExcelColumn(ToObjectList(arrTavP),"AK44")},
                        {new ExcelColumn(ToObjectList(arrTavDiff),"AO44")},
                        {new ExcelColumn(ToObjectList(arrAveT1),"AS44")},
                        {new ExcelColumn(ToObjectList(arrAveT2),"AV44")},
                        {new ExcelColumn(ToObjectList(arrTotalHours),"AY43")},
                        //-------------------------------------
                        {new ExcelColumn(ToObjectList(arrHHR_LogData_two),"G48")},
                        {new ExcelColumn(ToObjectList(arrVolumeHeat_Element0Data_two),"N48")},
                        {new ExcelColumn(ToObjectList(arrVolumeHeat_Element1Data_two),"S48")},
                        {new ExcelColumn(ToObjectList(arrVolumeHeat_Element2Data_two),"AA48")},
                        {new ExcelColumn(ToObjectList(arrEnergyHeat_Element0Data_two),"AI48")},
                        //-------------------------------------
                        {new ExcelColumn(ToObjectList(arrVolumeHeat_Element0_two),"N50")},
                        {new ExcelColumn(ToObjectList(arrVolumeHeat_Element1_two),"S50")},
                        {new ExcelColumn(ToObjectList(arrVolumeHeat_Element2_two),"AA50")},
                        {new ExcelColumn(ToObjectList(arrEnergyHeat_Element0_two),"AI50")},
                        //-------------------------------------
                        {new ExcelColumn(ToObjectList(customerInfo),"BC3")}
                    };
                    // Caller-supplied columns are appended last and go to the same export call.
                    reportData.AddRange(textInput);

                    string fileName = CustomerNo;
                    // The customer number, followed by a suffix, names the output; an empty number
                    // leaves only the suffix.
                    ExcelHelper.InsertDataInExcel(reportData, fileName + " ЦО", "c:\\MidenoTemplates\\TemplateHeat603.xlsx", "ЦО");
                    // Warns after the export when the summed hours differ from the change of
                    // register 1004 between the two logger-3 records; the workbook is written
                    // either way.
                    if (arrTotalHours[0] != arrEnergyHeat_Element0_two[0])
                    {
                        // Shows the user that some records are missing from the daily archive.
                        MessageBox.Show("Некоторые записи отсутствуют в суточном архиве.");
                    }
                }
            }
            catch (Exception Ex)
            {
                ErrorMessage = Ex.Message;
                StackTraceIfError = Ex.StackTrace;
                return false;
            }
            return bSuccess;
        }


        /// <summary>
        /// Builds the hot-water report along the same path as the heat report, with four volume
        /// registers read with one extra record. It computes two pairs of per-row differences and
        /// averages six further registers. Its second section derives two pairwise differences for
        /// each of the two logger-3 records before taking their changes. Failure handling and the
        /// final hours check match the heat report.
        /// </summary>
        public bool CreateReportHotWater(List<ExcelColumn> textInput, out string ErrorMessage, out string StackTraceIfError)
        {
            bool bSuccess = true;
            ErrorMessage = "";
            StackTraceIfError = "";

            try
            {
                ushort bytFromRecord = 1;
                ushort bytNumberOfRecords = 1;
                ushort TargetDate1Monthly = 0;
                if (bSuccess) bSuccess = GetTargetDate1Monthly(out TargetDate1Monthly, out ErrorMessage, out StackTraceIfError);
                // As in the heat report, a false from CalculateRange skips every read and returns
                // false with an empty message.
                if (bSuccess) bSuccess = CalculateRange(TargetDate1Monthly, out bytFromRecord, out bytNumberOfRecords);

                bool OutOfRange = false;
                List<DateTime> arrHHR_LogData = new List<DateTime>();
                List<decimal> arrDesignNumber_Element1Data = new List<decimal>();
                List<decimal> arrDesignNumber_Element2Data = new List<decimal>();
                List<decimal> arrDesignNumber_Element3Data = new List<decimal>();
                List<decimal> arrDesignNumber_Element4Data = new List<decimal>();
                List<decimal> arrVolumeWater_Element1Data = new List<decimal>();
                List<decimal> arrVolumeWater_Element2Data = new List<decimal>();
                List<decimal> arrVolumeWater_Element3Data = new List<decimal>();
                List<decimal> arrVolumeWater_Element4Data = new List<decimal>();
                List<decimal> arrT1Average_DataB = new List<decimal>();
                List<decimal> arrError1Data = new List<decimal>();
                byte UnitId;
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 1003, bytFromRecord, bytNumberOfRecords, out arrHHR_LogData, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                // Registers 61, 62, 68 and 69 are read with offset from-1 and count+1, so each row
                // can subtract the reading at the next offset.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 61, (ushort)(bytFromRecord - 1), (ushort)(bytNumberOfRecords + 1), out arrDesignNumber_Element1Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 62, (ushort)(bytFromRecord - 1), (ushort)(bytNumberOfRecords + 1), out arrDesignNumber_Element2Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 68, (ushort)(bytFromRecord - 1), (ushort)(bytNumberOfRecords + 1), out arrDesignNumber_Element3Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 69, (ushort)(bytFromRecord - 1), (ushort)(bytNumberOfRecords + 1), out arrDesignNumber_Element4Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                // These six registers start at offset from-1 with the plain count, pairing row i
                // with offset from-1+i.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 379, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrVolumeWater_Element1Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 380, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrVolumeWater_Element2Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 477, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrVolumeWater_Element3Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 505, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrVolumeWater_Element4Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 506, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrT1Average_DataB, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(4, 99, (ushort)(bytFromRecord - 1), bytNumberOfRecords, out arrError1Data, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);

                List<decimal> VolumeWater_Element1 = new List<decimal>();
                List<decimal> VolumeWater_Element2 = new List<decimal>();
                List<decimal> VolumeWater_Diff12 = new List<decimal>();
                List<decimal> VolumeWater_Element3 = new List<decimal>();
                List<decimal> VolumeWater_Element4 = new List<decimal>();
                List<decimal> VolumeWater_Diff34 = new List<decimal>();
                List<decimal> arrT_Diff = new List<decimal>();
                List<decimal> arrHours = new List<decimal>();
                List<string> Error = new List<string>();
                List<decimal> arrTotalV_In = new List<decimal>();
                List<decimal> arrTotalV_InRe = new List<decimal>();
                List<decimal> arrTotalV_Diff = new List<decimal>();
                List<decimal> arrTotalV_In2 = new List<decimal>();
                List<decimal> arrTotalV_InRe2 = new List<decimal>();
                List<decimal> arrTotalV_Diff2 = new List<decimal>();
                List<decimal> arrAveT1 = new List<decimal>();
                List<decimal> arrAveT2 = new List<decimal>();
                List<decimal> arrAveT_Diff = new List<decimal>();
                List<decimal> arrAveT3 = new List<decimal>();
                List<decimal> arrAveT4 = new List<decimal>();
                List<decimal> arrAveT5 = new List<decimal>();
                List<decimal> arrTotalHours = new List<decimal>();
                if (bSuccess)
                {
                    for (int i = 0; i < arrHHR_LogData.Count; i++)
                    {
                        // Per-row change of register 61: the value at [i] minus the value at
                        // [i+1].
                        VolumeWater_Element1.Add(arrDesignNumber_Element1Data[i] - arrDesignNumber_Element1Data[i + 1]);
                        VolumeWater_Element2.Add(arrDesignNumber_Element2Data[i] - arrDesignNumber_Element2Data[i + 1]);
                        // Change of register 61 minus change of register 62 for the same row; 414
                        // and 415 repeat this for registers 68 and 69.
                        VolumeWater_Diff12.Add(VolumeWater_Element1[i] - VolumeWater_Element2[i]);
                        VolumeWater_Element3.Add(arrDesignNumber_Element3Data[i] - arrDesignNumber_Element3Data[i + 1]);
                        VolumeWater_Element4.Add(arrDesignNumber_Element4Data[i] - arrDesignNumber_Element4Data[i + 1]);
                        VolumeWater_Diff34.Add(VolumeWater_Element3[i] - VolumeWater_Element4[i]);
                        // Per-row difference of the raw values of registers 379 and 380; its
                        // average becomes a separate total cell.
                        arrT_Diff.Add(arrVolumeWater_Element1Data[i] - arrVolumeWater_Element2Data[i]);
                        // Fixed 24 hours per row, summed below into the figure used by the final
                        // check.
                        arrHours.Add(24);
                        Error.Add(MC603InfoCodeToString(arrError1Data[i].ToString()));
                    }
                    // Six sums of per-row changes; the difference columns are summed directly,
                    // which gives the same value as subtracting their totals.
                    arrTotalV_In.Add(ArrayTotalDec(VolumeWater_Element1));
                    arrTotalV_InRe.Add(ArrayTotalDec(VolumeWater_Element2));
                    arrTotalV_Diff.Add(ArrayTotalDec(VolumeWater_Diff12));
                    arrTotalV_In2.Add(ArrayTotalDec(VolumeWater_Element3));
                    arrTotalV_InRe2.Add(ArrayTotalDec(VolumeWater_Element4));
                    arrTotalV_Diff2.Add(ArrayTotalDec(VolumeWater_Diff34));
                    // Averages of the raw per-row values; an empty list gives 0.
                    arrAveT1.Add(ArrayAverageDec(arrVolumeWater_Element1Data));
                    arrAveT2.Add(ArrayAverageDec(arrVolumeWater_Element2Data));
                    arrAveT_Diff.Add(ArrayAverageDec(arrT_Diff));
                    arrAveT3.Add(ArrayAverageDec(arrVolumeWater_Element3Data));
                    arrAveT4.Add(ArrayAverageDec(arrVolumeWater_Element4Data));
                    arrAveT5.Add(ArrayAverageDec(arrT1Average_DataB));
                    arrTotalHours.Add(ArrayTotalDec(arrHours));
                }

                // The second section again uses offsets 0 and 1 of logger 3, independent of the
                // range above.
                bytFromRecord = 0;//// Today
                bytNumberOfRecords = 2;//// number of records to read, from Today backwards, Today is the 0th record
                List<DateTime> arrHHR_LogData_two = new List<DateTime>();
                List<decimal> arrDesignNumber_Element1Data_two = new List<decimal>();
                List<decimal> arrDesignNumber_Element2Data_two = new List<decimal>();
                List<decimal> arrDesignNumber_Element3Data_two = new List<decimal>();
                List<decimal> arrDesignNumber_Element4Data_two = new List<decimal>();
                List<decimal> arrVolumeWater_Element1Data_two = new List<decimal>();
                List<decimal> arrTotalV_In_two = new List<decimal>();
                List<decimal> arrTotalV_InRe_two = new List<decimal>();
                List<decimal> arrTotalV_In2_two = new List<decimal>();
                List<decimal> arrTotalV_InRe2_two = new List<decimal>();
                List<decimal> arrTotalV_InSup2_two = new List<decimal>();
                List<decimal> arrTotalV_In3_two = new List<decimal>();
                List<decimal> arrTotalV_InRe3_two = new List<decimal>();
                // Timestamps for the two rows; the loop below iterates over this count.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 1003, bytFromRecord, bytNumberOfRecords, out arrHHR_LogData_two, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 61, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrDesignNumber_Element1Data_two, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 62, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrDesignNumber_Element2Data_two, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 68, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrDesignNumber_Element3Data_two, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 69, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrDesignNumber_Element4Data_two, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                // The same register 1004 as in the heat report, here stored in
                // arrVolumeWater_Element1Data_two.
                if (bSuccess) bSuccess = GetLogLastEntryPastAbs(3, 1004, (ushort)(bytFromRecord), (ushort)(bytNumberOfRecords), out arrVolumeWater_Element1Data_two, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);

                string CustomerNo = "";
                if (bSuccess) bSuccess = ReadCustomerNo(out CustomerNo, out ErrorMessage, out StackTraceIfError);

                if (bSuccess)
                {
                    for (int i = 0; i < arrHHR_LogData_two.Count; i++)
                    {
                        // For each of the two records: register 61 minus 62, and register 68 minus
                        // 69, as values at that record, not changes.
                        arrTotalV_In_two.Add(arrDesignNumber_Element1Data_two[i] - arrDesignNumber_Element2Data_two[i]);
                        arrTotalV_InRe_two.Add(arrDesignNumber_Element3Data_two[i] - arrDesignNumber_Element4Data_two[i]);
                    }
                    // Changes between the two records of registers 68, 69 and 1004; each is 0
                    // unless exactly two records came back.
                    arrTotalV_In2_two.Add(ArrayDifference(arrDesignNumber_Element3Data_two));
                    arrTotalV_InRe2_two.Add(ArrayDifference(arrDesignNumber_Element4Data_two));
                    arrTotalV_InSup2_two.Add(ArrayDifference(arrVolumeWater_Element1Data_two));
                    // Changes of the two derived differences; for example, differences of 40 and
                    // 35 at offsets 0 and 1 give 5.
                    arrTotalV_In3_two.Add(ArrayDifference(arrTotalV_In_two));
                    arrTotalV_InRe3_two.Add(ArrayDifference(arrTotalV_InRe_two));
                }

                if (bSuccess)
                {
                    List<string> customerInfo = new List<string>() { CustomerNo };

                    List<ExcelColumn> reportData = new List<ExcelColumn>()
                    {
                        {new ExcelColumn(ToObjectList(arrHHR_LogData),"A12")},
                        {new ExcelColumn(ToObjectList(VolumeWater_Element1),"I12")},
                        {new ExcelColumn(ToObjectList(VolumeWater_Element2),"M12")},
                        {new ExcelColumn(ToObjectList(VolumeWater_Diff12),"Q12")},
                        {new ExcelColumn(ToObjectList(VolumeWater_Element3),"U12")},
                        {new ExcelColumn(ToObjectList(VolumeWater_Element4),"Y12")},
                        {new ExcelColumn(ToObjectList(VolumeWater_Diff34),"AC12")},
                        {new ExcelColumn(ToObjectList(arrVolumeWater_Element1Data),"AG12")},
                        {new ExcelColumn(ToObjectList(arrVolumeWater_Element2Data),"AJ12")},
                        {new ExcelColumn(ToObjectList(arrT_Diff),"AM12")},
                        {new ExcelColumn(ToObjectList(arrVolumeWater_Element3Data),"AP12")},
                        {new ExcelColumn(ToObjectList(arrVolumeWater_Element4Data),"AS12")},
                        {new ExcelColumn(ToObjectList(arrT1Average_DataB),"AV12")},
                        {new ExcelColumn(ToObjectList(arrHours),"AY12")},
                        {new ExcelColumn(ToObjectList(Error),"BE12")},
                        {new ExcelColumn(ToObjectList(arrTotalV_In),"I43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InRe),"M43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_Diff),"Q43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_In2),"U43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InRe2),"Y43")},
                        {new ExcelColumn(ToObjectList(arrTotalV_Diff2),"AC43")},
                        {new ExcelColumn(ToObjectList(arrAveT1),"AG44")},
                        {new ExcelColumn(ToObjectList(arrAveT2),"AJ44")},
                        {new ExcelColumn(ToObjectList(arrAveT_Diff),"AM44")},
                        {new ExcelColumn(ToObjectList(arrAveT3),"AP44")},
                        {new ExcelColumn(ToObjectList(arrAveT4),"AS44")},
                        {new ExcelColumn(ToObjectList(arrAveT5),"AV44")},
                        {new ExcelColumn(ToObjectList(arrTotalHours),"AY43")},
                        //-------------------------------
                        {new ExcelColumn(ToObjectList(arrHHR_LogData_two),"G48")},
                        {new ExcelColumn(ToObjectList(arrTotalV_In_two),"N48")},
                        {new ExcelColumn(ToObjectList(arrDesignNumber_Element3Data_two),"S48")},
                        {new ExcelColumn(ToObjectList(arrDesignNumber_Element4Data_two),"X48")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InRe_two),"AC48")},
                        {new ExcelColumn(ToObjectList(arrVolumeWater_Element1Data_two),"AH48")},
                        //-------------------------------
                        {new ExcelColumn(ToObjectList(arrTotalV_In3_two),"N50")},
                        {new ExcelColumn(ToObjectList(arrTotalV_In2_two),"S50")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InRe2_two),"X50")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InRe3_two),"AC50")},
                        {new ExcelColumn(ToObjectList(arrTotalV_InSup2_two),"AH50")},
                        //-------------------------------
                        {new ExcelColumn(ToObjectList(customerInfo),"BC3")}
                    };
                    reportData.AddRange(textInput);

                    string fileName = CustomerNo;
                    // Same export call as the heat report, with the hot-water template and sheet
                    // name.
                    ExcelHelper.InsertDataInExcel(reportData, fileName + " ГВС", "C:\\MidenoTemplates\\TemplateHotWater603.xlsx", "ГВС");
                    // Compares the summed hours with the change of register 1004 across the two
                    // logger-3 records and only warns on a mismatch.
                    if (arrTotalHours[0] != arrTotalV_InSup2_two[0])
                    {
                        MessageBox.Show("Некоторые записи отсутствуют в суточном архиве.");
                    }
                }
            }
            catch (Exception Ex)
            {
                ErrorMessage = Ex.Message;
                StackTraceIfError = Ex.StackTrace;
                return false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Turns a logged info value given as text into an eight-digit code, followed by the
        /// decoded flag names when there are any.
        /// </summary>
        public static string MC603InfoCodeToString(string infoString)
        {
            int code;
            try
            {
                // Only the text before the first space is parsed; text with a decimal point, such
                // as "12.0", fails to parse and is treated as 0.
                code = Convert.ToInt32(infoString.Split(new char[] { ' ' })[0]);
            }
            catch
            {
                // A parse failure gives the same result as a real 0: "00000000" with no
                // description.
                code = 0;
            }


            // Calls the private int overload; C# picks it by argument type, so this is not
            // recursion.
            string sRet = MC603InfoCodeToString(code);
            if (sRet != "")
            {
                // For example, 12000000 gives "12000000 - PowerOff, T1BelowRangeOrShortCircuited".
                return code.ToString().PadLeft(8, '0') + " - " + sRet;
            }
            else
            {
                // A nonzero code whose digits match no case also ends here, as the bare padded
                // number.
                return code.ToString().PadLeft(8, '0');
            }
        }
        /// <summary>
        /// Reads the code as eight decimal digits, one digit per position, and adds a name for each
        /// recognised digit value, separated by ", ". Digit values without a case add nothing.
        /// </summary>
        private static string MC603InfoCodeToString(int code)
        {
            string ret = "";
            // 0 means no flags and returns an empty string before any padding.
            if (code == 0 ) return ret;

            // PadLeft never shortens, so for codes longer than eight digits only the first eight
            // characters are examined.
            string sErr = code.ToString().PadLeft(8, '0');

            // Each switch reads one fixed position, so adding a position means adding a switch
            // with its own index.
            switch (sErr[0])
            {
                case '1':
                    ret += "PowerOff, ";
                    break;

                case '2':
                    ret += "LowBattery, ";
                    break;

                case '9':
                    ret += "ExternalAlarm, ";
                    break;
            }

            // A 9 at this position and at the next both append "WrongDt_T1_T2", so that name can
            // appear twice.
            switch (sErr[1])
            {
                case '1':
                    ret += "T1AboveRangeOrDisconnected, ";
                    break;
                case '2':
                    ret += "T1BelowRangeOrShortCircuited, ";
                    break;
                case '9':
                    ret += "WrongDt_T1_T2, ";
                    break;
            }

            switch (sErr[2])
            {
                case '1':
                    ret += "T2AboveRangeOrDisconnected, ";
                    break;
                case '2':
                    ret += "T2BelowRangeOrShortCircuited, ";
                    break;
                case '9':
                    ret += "WrongDt_T1_T2, ";
                    break;
            }

            switch (sErr[3])
            {
                case '1':
                    ret += "T3AboveRangeOrDisconnected, ";
                    break;
                case '2':
                    ret += "T3BelowRangeOrShortCircuited, ";
                    break;
            }


            // Positions 4 and 5 use the same digit values 1 to 8, applied to V1 and V2
            // respectively.
            switch (sErr[4])
            {
                case '1':
                    ret += "V1ComError, ";
                    break;
                case '2':
                    ret += "V1PulseError, ";
                    break;
                case '3':
                    ret += "V1Air, ";
                    break;
                case '4':
                    ret += "V1Reverse, ";
                    break;
                case '5':
                    ret += "V1LowSignal, ";
                    break;
                case '6':
                    ret += "V1GreaterThanQsForMoreThan1Hour, ";
                    break;
                case '7':
                    ret += "V1V2BurstOut, ";
                    break;
                case '8':
                    ret += "V1V2LeakOut, ";
                    break;
            }
            switch (sErr[5])
            {
                case '1':
                    ret += "V2ComError, ";
                    break;
                case '2':
                    ret += "V2PulseError, ";
                    break;
                case '3':
                    ret += "V2Air, ";
                    break;
                case '4':
                    ret += "V2Reverse, ";
                    break;
                case '5':
                    ret += "V2LowSignal, ";
                    break;
                case '6':
                    ret += "V2GreaterThanQsForMoreThan1Hour, ";
                    break;
                case '7':
                    ret += "V1V2BurstIn, ";
                    break;
                case '8':
                    ret += "V1V2LeakIn, ";
                    break;
            }


            // The last two positions recognise only 7, 8 and 9.
            switch (sErr[6])
            {
                case '7':
                    ret += "VA2WaterSystemLeak, ";
                    break;
                case '8':
                    ret += "VA1WaterSystemLeak, ";
                    break;
                case '9':
                    ret += "VAExternalAlarm, ";
                    break;
            }

            switch (sErr[7])
            {
                case '7':
                    ret += "VB2WaterSystemLeak, ";
                    break;
                case '8':
                    ret += "VB1WaterSystemLeak, ";
                    break;
                case '9':
                    ret += "VBExternalAlarm, ";
                    break;
            }
            // Strips the trailing ", " left by the last appended name; an empty result is returned
            // as it is.
            if (ret.Length < 3) return ret;
            return ret.Remove(ret.Length - 2);
        }

        /// <summary>
        /// Sums the list; an empty list gives 0.
        /// </summary>
        private decimal ArrayTotalDec(List<decimal> arr)
        {
            decimal total = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                total += Convert.ToDecimal(arr[i]);
            }
            return total;
        }
        /// <summary>
        /// Arithmetic mean; an empty list returns 0 instead of dividing by zero.
        /// </summary>
        private decimal ArrayAverageDec(List<decimal> arr)
        {
            decimal ave = 0;
            if (arr.Count > 0)
            {
                decimal total = 0;
                for (int i = 0; i < arr.Count; i++)
                {
                    total += arr[i];
                }
                ave = total / arr.Count;
            }
            return ave;
        }
        /// <summary>
        /// First element minus second, for example [105, 100] gives 5; any other length gives 0.
        /// </summary>
        private decimal ArrayDifference(List<decimal> arr)
        {
            decimal dif = 0;
            if (arr.Count == 2)
            {
                dif = Convert.ToDecimal(arr[0]) - Convert.ToDecimal(arr[1]);
            }
            return dif;
        }

        /// <summary>
        /// Builds the customer number from two registers read in one request and returns false with
        /// the library's error text when that request fails.
        /// </summary>
        private bool ReadCustomerNo(out string CustomerNo, out string ErrorMessage, out string StackTraceIfError)
        {
            CustomerNo = "";
            ErrorMessage = "";
            StackTraceIfError = "";

            try
            {
                List<ushort> arrRegisters = new List<ushort>();
                List<KmpRegister> arrRegisterData = new List<KmpRegister>();
                List<byte> arrRegistersUnit = new List<byte>();
                string statusString;
                string error;
                // The order matters: the first register supplies the low part and the second the
                // high part in the formula below.
                arrRegisters.Add(1010);
                arrRegisters.Add(112);

                // The data list is filled in the same order as the register list, which the
                // indexing below relies on.
                if (mc603Command.GetData(arrRegisters, ref arrRegisterData, out statusString, out error))
                {
                    // The second register is scaled by 100000000 and added to the first; for
                    // example, 9 and 12345678 give 912345678. The "#" format turns a total of 0
                    // into an empty string.
                    CustomerNo = ((long)KmpRegisterConversion.ConvertToDecimal(arrRegisterData[0]) + (long)KmpRegisterConversion.ConvertToDecimal(arrRegisterData[1]) * 100000000).ToString("#");
                    return true;
                }
                // On a failed request, no exception is raised, so only the error text is set and
                // the stack trace stays empty.
                ErrorMessage = error;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                StackTraceIfError = ex.StackTrace;
            }
            return false;
        }

        /// <summary>
        /// Reads one register from a logger over a run of records and converts each entry to
        /// decimal. It turns flag bits of the info response into failure or an out-of-range mark,
        /// and re-reads the rest when the logger reports a formatting change.
        /// </summary>
        private bool GetLogLastEntryPastAbs(byte loggerType,
            ushort RegisterId,
            ushort logEntryOffset,
            ushort numberOfEntriesToRead,
            out List<decimal> arrValues,
            out byte UnitId,
            ref bool OutOfRange,
            out string ErrorMessage,
            out string StackTraceIfError)
        {
            arrValues = new List<decimal>();
            UnitId = 0;
            // Every request, including each nested follow-up read, waits 100 ms first, so a report
            // with many reads spends that time on each one.
            Thread.Sleep(100);
            ushort infoResponse;
            List<List<KmpRegister>> logData;
            uint logRegSpec, recordNo;
            // Only one register is requested, so logData[0] holds all of its entries.
            bool bSuccess = mc603Command.GetLogLastEntryPastAbs(loggerType, new List<ushort>() { RegisterId }, logEntryOffset, numberOfEntriesToRead, out logData, out logRegSpec, out recordNo, out infoResponse, out ErrorMessage, out StackTraceIfError);
            if (bSuccess)
            {
                // The unit of the last converted entry is what is returned; with no entries it
                // stays 0.
                for (int i = 0; i < logData[0].Count; ++i)
                {
                    arrValues.Add(KmpRegisterConversion.ConvertToDecimal(logData[0][i]));
                    UnitId = logData[0][i].Unit;
                }
                ErrorMessage = "";
                clsXX3InfoResponse response = new clsXX3InfoResponse(infoResponse);
                // OR-ed into the caller's flag, so one shared flag collects out-of-range reports
                // from every read that uses it.
                OutOfRange = OutOfRange | response.Bit01_OutOfRange;
                // Each of these bits turns a successful transfer into a failure, even when values
                // were received; those values stay in arrValues.
                if (response.Bit00_NoLogEntriesInLogger)
                {
                    bSuccess = false;
                }
                if (response.Bit02_Reserved) bSuccess = false;
                if (response.Bit03_UnsupportedRegister) bSuccess = false;
                if (response.Bit04_BufferSizeLimit) bSuccess = false;
                if (response.Bit08_MemoryError) bSuccess = false;
                if (response.Bit09_InvalidRequest) bSuccess = false;
                if (response.Bit10_InternalError) bSuccess = false;
                if (response.Bit11_Reserved) bSuccess = false;
                if (response.Bit12_AccessRightsNotSufficient) bSuccess = false;
                if (response.Bit13_BufferSizeLimit) bSuccess = false;
                // The message is replaced by the text of the whole info response, so the caller
                // sees which bits were set.
                if (!bSuccess) ErrorMessage = "InfoResponse = " + response.ToString();
                // Only when the read succeeded, the format-change bit is set and the range was not
                // exceeded, are the remaining entries fetched.
                if (bSuccess && response.Bit05_FormattingInLoggerChanged && !response.Bit01_OutOfRange)
                {
                    //Read missing ones
                    List<decimal> arrValues2;
                    // Continues right after what was already received; for example, with offset
                    // 10, 30 requested and 12 received, it asks for 18 from offset 22. Nested
                    // calls repeat this until no format change is reported.
                    bSuccess = GetLogLastEntryPastAbs(loggerType, RegisterId, (ushort)(logEntryOffset + arrValues.Count), (byte)(numberOfEntriesToRead - arrValues.Count), out arrValues2, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                    // The appended values keep the order of the follow-up read, after the first
                    // part.
                    if (bSuccess)
                    {
                        foreach (decimal dValue in arrValues2)
                        {
                            arrValues.Add(dValue);
                        }
                    }
                }
                // Any final shortfall or surplus in the count marks the shared flag, but the read
                // still counts as successful.
                if (bSuccess && numberOfEntriesToRead != arrValues.Count) OutOfRange = true;
            }
            return bSuccess;
        }
        /// <summary>
        /// The same request, flag checks and follow-up reads as the decimal overload, but it
        /// converts each entry to a DateTime; the report methods use it for register 1003.
        /// </summary>
        private bool GetLogLastEntryPastAbs(byte loggerType,
            ushort RegisterId,
            ushort logEntryOffset,
            ushort numberOfEntriesToRead,
            out List<DateTime> arrValues,
            out byte UnitId,
            ref bool OutOfRange,
            out string ErrorMessage,
            out string StackTraceIfError)
        {
            arrValues = new List<DateTime>();
            UnitId = 0;
            Thread.Sleep(100);
            ushort infoResponse;
            List<List<KmpRegister>> logData;
            uint logRegSpec, recordNo;
            bool bSuccess = mc603Command.GetLogLastEntryPastAbs(loggerType, new List<ushort>() { RegisterId }, logEntryOffset, numberOfEntriesToRead, out logData, out logRegSpec, out recordNo, out infoResponse, out ErrorMessage, out StackTraceIfError);
            if (bSuccess)
            {
                for (int i = 0; i < logData[0].Count; ++i)
                {
                    // Conversion happens per entry; a value the converter cannot read throws,
                    // which the caller's catch reports.
                    arrValues.Add(KmpRegisterConversion.ConvertToDateTime(logData[0][i]));
                    UnitId = logData[0][i].Unit;
                }
                ErrorMessage = "";
                clsXX3InfoResponse response = new clsXX3InfoResponse(infoResponse);
                OutOfRange = OutOfRange | response.Bit01_OutOfRange;
                if (response.Bit00_NoLogEntriesInLogger)
                {
                    bSuccess = false;
                }
                if (response.Bit02_Reserved) bSuccess = false;
                if (response.Bit03_UnsupportedRegister == true) bSuccess = false;
                if (response.Bit04_BufferSizeLimit) bSuccess = false;
                if (response.Bit08_MemoryError) bSuccess = false;
                if (response.Bit09_InvalidRequest) bSuccess = false;
                if (response.Bit10_InternalError) bSuccess = false;
                if (response.Bit11_Reserved) bSuccess = false;
                if (response.Bit12_AccessRightsNotSufficient) bSuccess = false;
                if (response.Bit13_BufferSizeLimit) bSuccess = false;
                if (!bSuccess) ErrorMessage = "InfoResponse = " + response.ToString();
                if (bSuccess && response.Bit05_FormattingInLoggerChanged && !response.Bit01_OutOfRange)
                {
                    //Read missing ones
                    List<DateTime> arrValues2;
                    bSuccess = GetLogLastEntryPastAbs(loggerType, RegisterId, (ushort)(logEntryOffset + arrValues.Count), (byte)(numberOfEntriesToRead - arrValues.Count), out arrValues2, out UnitId, ref OutOfRange, out ErrorMessage, out StackTraceIfError);
                    if (bSuccess)
                    {
                        foreach (DateTime dValue in arrValues2)
                        {
                            arrValues.Add(dValue);
                        }
                    }
                }
                if (bSuccess && numberOfEntriesToRead != arrValues.Count) OutOfRange = true;
            }
            return bSuccess;
        }
        /// <summary>
        /// Boxes each decimal and reverses the order, so the entry read last, at the highest
        /// offset, lands in the first cell of the column.
        /// </summary>
        private List<object> ToObjectList(List<decimal> listDecimal)
        {
            List<object> objectList = new List<object>();
            foreach (decimal item in listDecimal)
            {
                objectList.Add(item);
            }
            // Every overload reverses, so all columns of a report line up row by row as long as
            // their source lists share one order and length.
            objectList.Reverse();
            return objectList;
        }
        /// <summary>
        /// Writes dates as short-date text in the current culture, not as date values, after
        /// reversing like the other overloads.
        /// </summary>
        private List<object> ToObjectList(List<DateTime> listDateTime)
        {
            List<object> objectList = new List<object>();
            foreach (DateTime item in listDateTime)
            {
                objectList.Add(item.ToShortDateString());
            }
            objectList.Reverse();
            return objectList;
        }
        /// <summary>
        /// Same reversal as the other overloads; for the one-element customer list, reversing
        /// changes nothing.
        /// </summary>
        public static List<object> ToObjectList(List<string> listString)
        {
            List<object> objectList = new List<object>();
            foreach (string item in listString)
            {
                objectList.Add(item);
            }
            objectList.Reverse();
            return objectList;
        }
    }
}
